/*
 * Operand tagged value that carries a literal of any type, stored as object for JSON output.
 */
using System.Text.Json.Serialization;

namespace lorledex.DTOs;

public class KValueOperand : KOperand
{
    public KValueOperand()
    {
        Type = "value";
    }

    public KValueOperand(object value)
    {
        Type = "value";
        Value = value;
    }

    [JsonPropertyName("value")] public object Value { get; set; }
}
