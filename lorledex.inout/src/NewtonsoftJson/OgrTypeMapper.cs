using lorledex.entities.Strings;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// Maps the OGR field type that ogrinfo prints (as ParseOgrInfo keeps it, e.g. "Integer64",
    /// "Real(Float32)", or "Boolean" for "Integer(Boolean)") to the dataset field's data and input
    /// types.
    /// </summary>
    public static class OgrTypeMapper
    {
        /// <summary>
        /// A subtype in parentheses is dropped; types without a counterpart (lists, binary) become
        /// text.
        /// </summary>
        public static string OgrTypeToJSONType(string ogrType)
        {
            switch (ogrType.Split('(')[0].Trim().ToLower())
            {
                case "integer":
                case "integer64":
                    return FieldDataTypes.Integer;
                case "real":
                    return FieldDataTypes.Number;
                case "date":
                    return FieldDataTypes.Date;
                case "datetime":
                    return FieldDataTypes.DateTime;
                case "time":
                    return FieldDataTypes.Time;
                case "boolean":
                    return FieldDataTypes.Boolean;
                default:
                    return FieldDataTypes.Text;
            }
        }

        public static string OgrTypeToInputType(string ogrType)
        {
            var dataType = OgrTypeToJSONType(ogrType);
            if (dataType == FieldDataTypes.Integer || dataType == FieldDataTypes.Number)
            {
                return FieldInputTypes.Number;
            }
            if (dataType == FieldDataTypes.Date)
            {
                return FieldInputTypes.Date;
            }
            if (dataType == FieldDataTypes.DateTime)
            {
                return FieldInputTypes.DateTime;
            }
            if (dataType == FieldDataTypes.Time)
            {
                return FieldInputTypes.Time;
            }
            if (dataType == FieldDataTypes.Boolean)
            {
                return FieldInputTypes.Boolean;
            }
            return FieldInputTypes.Text;
        }
    }
}
