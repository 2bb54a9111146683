/*
 * The opening centre point and zoom range of a dataset's map, read and written under snake_case
 * keys.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The initial map view of a dataset.
    /// </summary>
    public class MapSettings
    {
        [JsonPropertyName("center_x")]
        public double CenterX { get; set; }

        [JsonPropertyName("center_y")]
        public double CenterY { get; set; }

        /// <summary>
        /// Each zoom value is a plain int; a zoom key missing from the JSON reads as 0.
        /// </summary>
        [JsonPropertyName("zoom_level")]
        public int ZoomLevel { get; set; }

        [JsonPropertyName("min_zoom_level")]
        public int MinZoomLevel { get; set; }

        [JsonPropertyName("max_zoom_level")]
        public int MaxZoomLevel { get; set; }
    }
}
