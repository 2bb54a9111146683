/*
 * Operand tagged field that refers to a field by id and data type. The KField constructor copies
 * both values from the given field.
 */
using System.Text.Json.Serialization;
using lorledex.api.Entities;

namespace lorledex.DTOs;

public class KFieldOperand : KOperand
{
    public KFieldOperand()
    {
        Type = "field";
    }

    public KFieldOperand(KField field)
    {
        Type = "field";
        Field = field.Id;
        DataType = field.DataType;
    }

    [JsonPropertyName("field")] public string Field { get; set; }
    [JsonPropertyName("data_type")] public string DataType { get; set; }
}
