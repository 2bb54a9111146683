/*
 * A line's colour and width under the JSON keys strokeStyle and lineWidth; a null Width is left
 * out, a null Colour is written.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities;

public class LineStyle
{
    [JsonPropertyName("strokeStyle")]
    public string? Colour { get; set; }

    [JsonPropertyName("lineWidth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Width { get; set; }
}
