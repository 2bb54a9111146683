/*
 * Operand that applies an operator to a list of child operands, tagged with the type expression.
 */
using System.Text.Json.Serialization;

namespace lorledex.DTOs;

public class KExpression : KOperand
{
    public KExpression()
    {
        Type = "expression";
        Operands = new List<KOperand>();
    }

    [JsonPropertyName("operator")] public string Operator { get; set; }
    [JsonPropertyName("operands")] public List<KOperand> Operands { get; set; }
}
