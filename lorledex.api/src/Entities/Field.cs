using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// One field (column) of a feature type. The id is the property key of the field in a feature's
    /// properties; FieldName is the name used in file exports and imports.
    /// </summary>
    public class Field
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("field_name")]
        public string FieldName { get; set; }

        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("data_type")]
        public string DataType { get; set; }

        [JsonPropertyName("data_type_width")]
        public int DataTypeWidth { get; set; }

        [JsonPropertyName("data_type_precision")]
        public int DataTypePrecision { get; set; }

        [JsonPropertyName("input_type")]
        public string InputType { get; set; }

        [JsonPropertyName("list_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ListId { get; set; }

        [JsonPropertyName("list_parent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ListParent { get; set; }

        [JsonPropertyName("constraints")]
        public FieldConstraint Constraints { get; set; }

        [JsonPropertyName("default_value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object DefaultValue { get; set; }

        [JsonPropertyName("input_options")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FieldInputOptions InputOptions { get; set; }
    }
}
