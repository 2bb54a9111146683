using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A field's automatic value: either a calculation over other fields, or a value copied from
    /// field FieldId of dataset FeatureTypeId.
    /// </summary>
    public class AutovalueOptions
    {
        [JsonPropertyName("calculation")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Operand Calculation { get; set; }

        [JsonPropertyName("calculation_trigger_on_field_change")]
        public bool? CalculationTriggerOnFieldChange { get; set; }

        [JsonPropertyName("calculation_trigger_on_new")]
        public bool? CalculationTriggerOnNew { get; set; }

        [JsonPropertyName("calculation_trigger_on_save")]
        public bool? CalculationTriggerOnSave { get; set; }

        [JsonPropertyName("feature_type_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FeatureTypeId { get; set; }

        [JsonPropertyName("field_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FieldId { get; set; }
    }
}
