/*
 * Lets one declared Operand property hold any kind of expression node. Reading buffers the whole
 * JSON object, looks at its type string and has the serializer build the matching subclass;
 * writing serializes by the runtime type. Both directions pass the same options on, so operands
 * nested inside an expression come through this converter again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Reads an Operand as the subclass its "type" names and writes it with the members of its own
    /// subclass.
    /// </summary>
    public class OperandJsonConverter : JsonConverter<Operand>
    {
        public override Operand Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Parsing the value into a document first lets "type" be found wherever it sits among
            // the object's properties, since the reader itself only moves forward.
            using var document = JsonDocument.ParseValue(ref reader);
            // A missing "type" throws KeyNotFoundException from GetProperty, and a non-string
            // value throws from GetString, before the switch is reached.
            var type = document.RootElement.GetProperty("type").GetString();
            // Matching is exact and case-sensitive: "Field" or "FIELD" falls to the last arm and
            // throws JsonException.
            return type switch
            {
                "expression" => document.RootElement.Deserialize<Expression>(options),
                "field" => document.RootElement.Deserialize<FieldOperand>(options),
                "value" => document.RootElement.Deserialize<ValueOperand>(options),
                "null" => document.RootElement.Deserialize<NullOperand>(options),
                "array_value" => document.RootElement.Deserialize<ArrayValueOperand>(options),
                "placeholder" => document.RootElement.Deserialize<PlaceHolderOperand>(options),
                "function" => document.RootElement.Deserialize<FunctionOperand>(options),
                "arguments" => document.RootElement.Deserialize<ArgumentsOperand>(options),
                _ => throw new JsonException($"Unknown operand type '{type}'")
            };
        }

        public override void Write(Utf8JsonWriter writer, Operand value, JsonSerializerOptions options)
        {
            // Passing value.GetType() rather than Operand writes the subclass's own properties;
            // the default CanConvert of JsonConverter<Operand> matches only Operand itself, so
            // this call is not routed back here.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
