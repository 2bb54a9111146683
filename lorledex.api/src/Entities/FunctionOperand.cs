/*
 * Represents a named function call whose arguments are held in an ArgumentsOperand, and renders it
 * as the name followed by the argument list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FunctionOperand : Operand
    {
        public FunctionOperand()
        {
            this.Type = "function";
        }

        [JsonPropertyName("name")]
        public string FunctionName { get; set; }

        [JsonPropertyName("arguments")]
        public ArgumentsOperand Arguments { get; set; }

        public override Operand copy()
        {
            // The arguments are copied through ArgumentsOperand.copy, and null arguments stay
            // null.
            return new FunctionOperand()
            {
                Type = this.Type,
                FunctionName = this.FunctionName,
                Arguments = this.Arguments != null ? this.Arguments.copy() as ArgumentsOperand : null
            };
        }

        public override string ToString()
        {
            // The argument list adds its own parentheses, so a function f with arguments a and 1
            // gives f((a,1)).
            return this.FunctionName + "(" + this.Arguments.ToString() + ")";
        }

        public override string ToParsableString(List<Field> fields)
        {
            // No parentheses are added here, so the same call gives f(a, 1).
            return this.FunctionName + this.Arguments.ToParsableString(fields);
        }
    }
}
