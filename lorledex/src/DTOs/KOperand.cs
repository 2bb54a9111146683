/*
 * Base operand; subclasses set Type, and OperandConverter handles its JSON.
 */
using System.Text.Json.Serialization;
using lorledex.api.Entities;

namespace lorledex.DTOs;

[JsonConverter(typeof(OperandConverter))]
public class KOperand
{
    [JsonPropertyName("type")] public string Type { get; set; }
}
