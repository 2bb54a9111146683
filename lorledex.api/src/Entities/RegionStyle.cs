/*
 * A filled area's fill colour, outline colour and outline width under the JSON keys fillStyle,
 * strokeStyle and lineWidth; only a null outline colour is still written.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities;

public class RegionStyle
{
    [JsonPropertyName("fillStyle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FillColour { get; set; }

    [JsonPropertyName("strokeStyle")]
    public string? OutlineColour { get; set; }

    /// <summary>
    /// Shares the key lineWidth with LineStyle.Width.
    /// </summary>
    [JsonPropertyName("lineWidth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OutlineWidth { get; set; }
}
