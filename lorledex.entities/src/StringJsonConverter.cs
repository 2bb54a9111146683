using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace lorledex.entities
{
    /// <summary>
    /// Reads a JSON string or number into a string, so an id sent as 42 or "42" gives "42".
    /// </summary>
    public class StringJsonConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                // The number's own text is returned, so 1.5 gives "1.5" and 5000000000 gives "5000000000".
                return Encoding.UTF8.GetString(reader.HasValueSequence ? System.Buffers.BuffersExtensions.ToArray(reader.ValueSequence) : reader.ValueSpan);
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                return reader.GetString();
            }

            // Any other token (true, false, an object or array) is rejected; a JSON null never reaches
            // Read and reads as null.
            throw new JsonException();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
