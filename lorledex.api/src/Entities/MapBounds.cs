/*
 * A rectangular map extent given by its smallest and largest x and y coordinates under snake_case
 * keys.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class MapBounds
    {
        /// <summary>
        /// A key missing from the JSON leaves its coordinate at 0.
        /// </summary>
        [JsonPropertyName("x_min")]
        public double XMin { get; set; }

        [JsonPropertyName("y_min")]
        public double YMin { get; set; }

        [JsonPropertyName("x_max")]
        public double XMax { get; set; }

        [JsonPropertyName("y_max")]
        public double YMax { get; set; }
    }
}
