using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The point, line and polygon styles of a style sheet; a style is null when that geometry is
    /// not drawn.
    /// </summary>
    public class FeatureStyle
    {
        [JsonPropertyName("symbol_style")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SymbolStyle? SymbolStyle { get; set; }

        [JsonPropertyName("line_style")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public LineStyle? LineStyle { get; set; }

        [JsonPropertyName("region_style")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RegionStyle? RegionStyle { get; set; }
    }
}
