/*
 * Holds the ordered operands passed to a function, serialized under arguments_list, and renders
 * them as a parenthesized list. copy builds the new list one operand at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class ArgumentsOperand : Operand
    {
        public ArgumentsOperand()
        {
            // The type discriminator is set here, and copy carries it over to each new instance.
            this.Type = "arguments";
        }

        [JsonPropertyName("arguments_list")]
        public List<Operand> ArgumentsList { get; set; }

        public override Operand copy()
        {

            // A null or empty list becomes a new empty list, so the copy never holds null here.
            // Each element is replaced by the result of its own copy method.
            return new ArgumentsOperand()
            {
                Type = this.Type,
                ArgumentsList = this.ArgumentsList != null && this.ArgumentsList.Count > 0 ? this.ArgumentsList.Select(o => o is ValueOperand ? (o as ValueOperand).copy() :
                o is NullOperand ? (o as NullOperand).copy() :
                o is ArrayValueOperand ? (o as ArrayValueOperand).copy() :
                o is PlaceHolderOperand ? (o as PlaceHolderOperand).copy() :
                o is FieldOperand ? (o as FieldOperand).copy() :
                o is ArgumentsOperand ? (o as ArgumentsOperand).copy() :
                o is FunctionOperand ? (o as FunctionOperand).copy() :
                o is Expression ? (o as Expression).copy() : o.copy()).ToList() : new List<Operand>()
            };
        }

        public override string ToString()
        {
            // Joins with bare commas inside parentheses, e.g. arguments a and 1 give (a,1).
            return "(" + String.Join(",", this.ArgumentsList.Select(o => o.ToString())) + ")";
        }

        public override string ToParsableString(List<Field> fields)
        {
            // Same shape as ToString, but it uses ", " separators and renders each operand against
            // fields, e.g. (a, 1).
            return "(" + String.Join(", ", this.ArgumentsList.Select(o => o.ToParsableString(fields))) + ")";
        }
    }
}
