/*
 * Models an expression as one operator applied to a list of operands, and an operand may itself be
 * an expression, field, value, array, placeholder, function or null. copy rebuilds the tree one
 * element at a time. ToString writes a readable description using the operator's friendly name.
 * ToParsableString writes a fully parenthesized form that maps field ids to field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorledex.entities.Enums;
using System.Text.Json.Serialization;
using lorledex.api.Helpers;

namespace lorledex.api.Entities
{
    public class Expression : Operand
    {
        public Expression()
        {
            this.Type = "expression";
            // Operands starts as an empty list, so a fresh instance can be iterated or appended to
            // without a null check.
            this.Operands = new List<Operand>();
        }

        [JsonPropertyName("operator")]
        public string Operator { get; set; }

        [JsonPropertyName("operands")]
        public List<Operand> Operands { get; set; }

        public override Operand copy()
        {

            // As in ArgumentsOperand, a null or empty list becomes a new empty list, and each
            // element is replaced by its own copy.
            return new Expression()
            {
                Type = this.Type,
                Operator = this.Operator,
                Operands = this.Operands != null && this.Operands.Count > 0 ? this.Operands.Select(o => o is ValueOperand ? (o as ValueOperand).copy() :
                o is NullOperand ? (o as NullOperand).copy() :
                o is ArrayValueOperand ? (o as ArrayValueOperand).copy() :
                o is PlaceHolderOperand ? (o as PlaceHolderOperand).copy() :
                o is FieldOperand ? (o as FieldOperand).copy() :
                o is FunctionOperand ? (o as FunctionOperand).copy() :
                o is ArgumentsOperand ? (o as ArgumentsOperand).copy() : o is Expression ? (o as Expression).copy() : o.copy()).ToList() : new List<Operand>()
            };
        }
        public override string ToString()
        {
            // count starts at 1 so that comparing it with Operands.Count spots the last operand.
            int count = 1;
            StringBuilder sb = new StringBuilder();
            foreach (Operand op in this.Operands)
            {
                if (op is Expression)
                {
                    Expression expression = op as Expression;
                    sb.Append(expression.ToString());

                    // A separator goes only between nested expressions, never after the last one.
                    // Only OrWithParenthesis and AndWithoutParenthesis add one: the first inline
                    // between spaces, the second on its own line.
                    if (count != this.Operands.Count)
                    {
                        OperatorsEnum currentOp = Entities.Operators.OperatorForExpressionOperator(this.Operator);
                        string friendlyName = Entities.Operators.FriendlyName(currentOp);
                        if (currentOp == OperatorsEnum.OrWithParenthesis)
                        {
                            sb.Append(String.Format(" {0} ", friendlyName));
                        }
                        else if (currentOp == OperatorsEnum.AndWithoutParenthesis)
                        {
                            sb.Append(String.Format("{1}{0}{1}", friendlyName, Environment.NewLine));
                        }
                    }
                }
                else if (op is FieldOperand)
                {
                    // Field comparisons after the first start on a new line.
                    if (count != 1)
                    {
                        sb.Append(Environment.NewLine);
                    }

                    FieldOperand fieldOperand = op as FieldOperand;
                    // Writes the field id and then the operator's friendly name, and the value
                    // operand that follows completes the phrase, e.g. field age then value 5 give
                    // "age <friendly name> 5".
                    sb.Append(fieldOperand.Field);
                    sb.Append(String.Format(" {0} ", Entities.Operators.FriendlyName(Entities.Operators.OperatorForExpressionOperator(this.Operator))));
                }
                else if (op is ValueOperand)
                {
                    ValueOperand valueOperand = op as ValueOperand;
                    sb.Append(valueOperand.Value);
                }
                else if (op is NullOperand)
                {
                    //ignore it
                }
                else if (op is ArrayValueOperand)
                {
                    ArrayValueOperand arrayValueOperand = op as ArrayValueOperand;
                    if (arrayValueOperand != null)
                    {
                        sb.Append(String.Join(",", arrayValueOperand.Values));
                    }
                }
                else if (op is PlaceHolderOperand)
                {
                    PlaceHolderOperand placeHolderOperand = op as PlaceHolderOperand;
                    if (placeHolderOperand != null)
                    {
                        sb.Append(PlaceHolderOperandHelper.ToString(placeHolderOperand));
                    }
                }
                else
                {
                    // Any operand type not listed above, including FunctionOperand and
                    // ArgumentsOperand, makes ToString throw.
                    throw new NotImplementedException(op.GetType().ToString());
                }
                count++;
            }
            return sb.ToString();
        }

        public override string ToParsableString(List<Field> fields)
        {

            int count = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("(");

            // A lone operand under ! is written as a prefix, e.g. an inner expression rendering (a
            // = 1) gives (!(a = 1)).
            if(Operands.Count == 1 && this.Operator == "!")
            {
                sb.Append(this.Operator);
                sb.Append(Operands[0].ToParsableString(fields));
            }
            else
            {
                foreach (Operand op in this.Operands)
                {
                    // The operator goes only between operands, e.g. operator and with fields a, b
                    // and c gives (a and b and c). An empty Operands list gives ().
                    if (count != 0)
                    {
                        sb.Append(" ");
                        sb.Append(this.Operator);
                        sb.Append(" ");
                    }

                    sb.Append(op.ToParsableString(fields));

                    count++;
                }
            }

            sb.Append(")");
            return sb.ToString();
        }
    }
}
