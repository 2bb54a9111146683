/*
 * Holds one field's settings inside a form flavour under snake_case JSON keys; copy builds a new
 * instance that can be changed without changing this one's constraints.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A form flavour's version of one field: its own constraints, label and default value.
    /// </summary>
    public class FieldFlavour
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("constraints")]
        public FieldConstraint Constraints { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonPropertyName("default_value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object DefaultValue { get; set; }

        /// <summary>
        /// A null Constraints stays null; Id, Label and DefaultValue are assigned as they are, so
        /// DefaultValue refers to the same object as the original.
        /// </summary>
        public FieldFlavour copy()
        {
            return new FieldFlavour
            {
                Id = this.Id,
                Label = this.Label,
                Constraints = this.Constraints?.copy(),
                DefaultValue = this.DefaultValue
            };
        }
    }
}
