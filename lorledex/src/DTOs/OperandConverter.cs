using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.DTOs;

/// <summary>
/// Reads a KOperand as the subclass its "type" names ("expression", "field" or "value") and writes
/// it with the members of its own subclass.
/// </summary>
public class OperandConverter : JsonConverter<KOperand>
{
    public override KOperand Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var type = document.RootElement.GetProperty("type").GetString();
        return type switch
        {
            "expression" => document.RootElement.Deserialize<KExpression>(options),
            "field" => document.RootElement.Deserialize<KFieldOperand>(options),
            "value" => document.RootElement.Deserialize<KValueOperand>(options),
            _ => throw new JsonException($"Unknown operand type '{type}'")
        };
    }

    public override void Write(Utf8JsonWriter writer, KOperand value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
