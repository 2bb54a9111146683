/*
 * Translates the operator tokens stored in expressions into OperatorsEnum, then OperatorsEnum into
 * words for display. A token passes through both methods in that order: "!=" becomes NotEqual,
 * then "<>". And and Or never come out of the lookup, but FriendlyName still names them.
 */
using lorledex.entities.Enums;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Maps an expression's operator token to OperatorsEnum, and an OperatorsEnum to the text shown
    /// when an expression is written out. The logical tokens give the display variants
    /// ("||" OrWithParenthesis, "&amp;&amp;" AndWithoutParenthesis); "!" is not.
    /// </summary>
    public static class Operators
    {
        /// <summary>
        /// Keys are compared with the dictionary's default ordinal, case-sensitive comparer, so
        /// "StartsWith" or "==" with spaces around it is not found. Each negated token is its own
        /// key with a leading "!".
        /// </summary>
        private static readonly Dictionary<string, OperatorsEnum> expressionOperators = new Dictionary<string, OperatorsEnum>
        {
            { "==", OperatorsEnum.Equal },
            { "!=", OperatorsEnum.NotEqual },
            { "<", OperatorsEnum.LessThan },
            { "<=", OperatorsEnum.LessThanOrEqual },
            { ">", OperatorsEnum.GreaterThan },
            { ">=", OperatorsEnum.GreaterThanOrEqual },
            { "startswith", OperatorsEnum.StartsWith },
            { "contains", OperatorsEnum.Contains },
            { "endswith", OperatorsEnum.EndsWith },
            { "!startswith", OperatorsEnum.NotStartsWith },
            { "!contains", OperatorsEnum.NotContains },
            { "!endswith", OperatorsEnum.NotEndsWith },
            { "&&", OperatorsEnum.AndWithoutParenthesis },
            { "||", OperatorsEnum.OrWithParenthesis },
            { "!", OperatorsEnum.Not },
            { "===", OperatorsEnum.TypeEqual },
            { "!==", OperatorsEnum.NotTypeEqual },
            { "in", OperatorsEnum.In },
            { "!in", OperatorsEnum.NotIn },
            { "is", OperatorsEnum.Is },
            { "!is", OperatorsEnum.IsNot }
        };

        /// <summary>
        /// Throws for a token that is not listed above.
        /// </summary>
        public static OperatorsEnum OperatorForExpressionOperator(string op)
        {
            // The null check comes first because TryGetValue throws ArgumentNullException on a
            // null key; with it, null falls through to the ArgumentException below like any
            // unknown token.
            if (op != null && expressionOperators.TryGetValue(op, out var result))
            {
                return result;
            }
            // A null op is interpolated as empty text, giving the message Unknown operator ''.
            throw new ArgumentException($"Unknown operator '{op}'");
        }

        /// <summary>
        /// Gives the display text for an operator: TypeEqual gives "is of type" and NotStartsWith
        /// gives "does not start with".
        /// </summary>
        public static string FriendlyName(OperatorsEnum op)
        {
            switch (op)
            {
                case OperatorsEnum.Equal: return "=";
                case OperatorsEnum.NotEqual: return "<>";
                case OperatorsEnum.LessThan: return "<";
                case OperatorsEnum.LessThanOrEqual: return "<=";
                case OperatorsEnum.GreaterThan: return ">";
                case OperatorsEnum.GreaterThanOrEqual: return ">=";
                case OperatorsEnum.StartsWith: return "starts with";
                case OperatorsEnum.Contains: return "contains";
                case OperatorsEnum.EndsWith: return "ends with";
                case OperatorsEnum.NotStartsWith: return "does not start with";
                case OperatorsEnum.NotContains: return "does not contain";
                case OperatorsEnum.NotEndsWith: return "does not end with";
                // Both AND members show the same text, so the parenthesis difference does not
                // appear in display text; the two OR members below work the same way.
                case OperatorsEnum.And:
                case OperatorsEnum.AndWithoutParenthesis: return "AND";
                case OperatorsEnum.Or:
                case OperatorsEnum.OrWithParenthesis: return "OR";
                case OperatorsEnum.Not: return "NOT";
                case OperatorsEnum.TypeEqual: return "is of type";
                case OperatorsEnum.NotTypeEqual: return "is not of type";
                case OperatorsEnum.In: return "in";
                case OperatorsEnum.NotIn: return "not in";
                case OperatorsEnum.Is: return "is";
                case OperatorsEnum.IsNot: return "is not";
                // Any member not listed shows as its member name; a value that is not a defined
                // member shows as its number.
                default: return op.ToString();
            }
        }
    }
}
