/*
 * Carries a literal array of values as an expression operand and renders it as a comma-separated
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class ArrayValueOperand : Operand
    {
        public ArrayValueOperand()
        {
            this.Type = "array_value";
        }

        [JsonPropertyName("values")]
        public object[] Values { get; set; }

        public override Operand copy()
        {
            // The copy takes the same Values array reference, so a change to an element through
            // one instance shows in the other.
            return new ArrayValueOperand()
            {
                Type = this.Type,
                Values = this.Values
            };
        }

        public override string ToString()
        {
            return String.Join(",", this.Values);
        }

        public override string ToParsableString(List<Field> fields)
        {
            // Each value is formatted by ValueToParsableString, and the joined result has no
            // surrounding brackets.
            IEnumerable<string> list = this.Values.Select(v => {
                return ValueToParsableString(v);
            });

            return String.Join(", ", list);
        }

    }
}
