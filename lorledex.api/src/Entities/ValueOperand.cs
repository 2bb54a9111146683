/*
 * A literal in an expression tree: it is built with type "value", written as itself by ToString
 * and as a formula literal by ToParsableString.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A literal value. Read from JSON, Value holds a JsonElement.
    /// </summary>
    public class ValueOperand : Operand
    {
        public ValueOperand()
        {
            // Setting the type here means a new instance is written with "type": "value", which
            // the converter reads back as ValueOperand.
            this.Type = "value";
        }

        [JsonPropertyName("value")]
        public object Value { get; set; }

        public override Operand copy()
        {
            return new ValueOperand()
            {
                Type = this.Type,
                Value = this.Value
            };
        }

        public override string ToString()
        {
            // A null Value gives a null string.
            return this.Value?.ToString();
        }

        public override string ToParsableString(List<Field> fields)
        {
            // Fields are not needed for a literal. The number 5 gives 5, and the text abc gives
            // "abc" with quotes; a JsonElement is written as its own JSON.
            return ValueToParsableString(this.Value);
        }
    }
}
