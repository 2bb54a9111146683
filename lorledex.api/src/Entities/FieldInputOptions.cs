using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// How a field gets its value on input; AutovalueOptions is null for a field the user fills in.
    /// </summary>
    public class FieldInputOptions
    {
        [JsonPropertyName("autovalue_options")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AutovalueOptions AutovalueOptions { get; set; }
    }
}
