using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Base of the expression tree. JSON holding an Operand is read as the subclass its "type"
    /// names (see OperandJsonConverter).
    /// </summary>
    [JsonConverter(typeof(OperandJsonConverter))]
    public abstract class Operand
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Shallow copy; subclasses holding other operands copy them deeply.
        /// </summary>
        public virtual Operand copy()
        {
            return (Operand)this.MemberwiseClone();
        }

        public abstract string ToParsableString(List<Field> fields);

        /// <summary>
        /// Writes a value as a formula literal: strings quoted and escaped, numbers and booleans as
        /// they are, null as null.
        /// </summary>
        protected static string ValueToParsableString(object value)
        {
            return JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }
}
