/*
 * Bundles one field with settings for casting it: a prepared name, a flag to skip the cast, and
 * override type, width and precision.
 */
namespace lorledex.api.Entities
{
    public class FieldTransformationOptions
    {
        public Field Field { get; set; }

        public string PreparedFieldName { get; set; }

        public bool SkipCast { get; set; }

        public string OverrideCastType { get; set; }

        public int OverrideCastWidth { get; set; }
        public int OverrideCastPrecision { get; set; }
    }
}
