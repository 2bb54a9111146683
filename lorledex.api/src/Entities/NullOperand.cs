/*
 * Stands for a null literal in an expression; it has type null and always renders as the text
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class NullOperand : Operand
    {

        public NullOperand()
        {
            Type = "null";
        }

        public override string ToParsableString(List<Field> fields)
        {
            return "null";
        }
    }
}
