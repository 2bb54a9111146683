namespace lorledex.entities.Enums
{
    /// <summary>
    /// Covers comparison, text match, logical, type, set and "is" checks.
    /// </summary>
    public enum OperatorsEnum
    {
        Equal,

        NotEqual,

        LessThan,

        LessThanOrEqual,

        GreaterThan,

        GreaterThanOrEqual,

        StartsWith,

        Contains,

        EndsWith,

        NotStartsWith,

        NotContains,

        NotEndsWith,

        /// <summary>
        /// And, Or and Not join other conditions rather than compare values.
        /// </summary>
        And,

        Or,

        Not,

        TypeEqual,

        NotTypeEqual,

        In,

        NotIn,

        Is,

        IsNot,

        /// <summary>
        /// Display variants of Or and And used when an expression is written out.
        /// </summary>
        OrWithParenthesis,

        AndWithoutParenthesis
    }
}
