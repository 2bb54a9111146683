using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A form rule: a change to ChangeProperty (for example "vis" or "list_id") of field TargetId,
    /// driven by field FieldId.
    /// </summary>
    public class FieldRule
    {
        [JsonPropertyName("field_id")]
        public string FieldId { get; set; }

        [JsonPropertyName("target_id")]
        public string TargetId { get; set; }

        [JsonPropertyName("change_property")]
        public string ChangeProperty { get; set; }

        public FieldRule copy()
        {
            return new FieldRule
            {
                FieldId = this.FieldId,
                TargetId = this.TargetId,
                ChangeProperty = this.ChangeProperty
            };
        }
    }
}
