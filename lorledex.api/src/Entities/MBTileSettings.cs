/*
 * Holds the settings for a tile set: an optional id, a fallback URL, a bounding box, a zoom range,
 * an image format and an import name and description. Each property maps to a lowercase snake_case
 * JSON key.
 */
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class MBTileSettings
    {
        /// <summary>
        /// Left out of the JSON output when null. Every other property is written even when it is
        /// null or zero.
        /// </summary>
        [JsonPropertyName("mbtiles_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string MBTilesId { get; set; }

        [JsonPropertyName("fallback_url")]
        public string FallbackUrl { get; set; }

        /// <summary>
        /// The extent is four independent doubles, XMin/XMax and YMin/YMax, each serialized under
        /// its own key.
        /// </summary>
        [JsonPropertyName("xmin")]
        public double XMin { get; set; }

        [JsonPropertyName("xmax")]
        public double XMax { get; set; }

        [JsonPropertyName("ymin")]
        public double YMin { get; set; }

        [JsonPropertyName("ymax")]
        public double YMax { get; set; }

        /// <summary>
        /// Zoom levels are doubles, so fractional values keep their value through a JSON round
        /// trip.
        /// </summary>
        [JsonPropertyName("min_zoom_level")]
        public double MinZoomLevel { get; set; }

        [JsonPropertyName("max_zoom_level")]
        public double MaxZoomLevel { get; set; }

        [JsonPropertyName("image_format")]
        public string ImageFormat { get; set; }

        [JsonPropertyName("import_name")]
        public string ImportName { get; set; }

        [JsonPropertyName("import_description")]
        public string ImportDescription { get; set; }
        /// <summary>
        /// A member-by-member copy. Every property is a string or a double, so the copy shares
        /// nothing mutable with the source.
        /// </summary>
        public MBTileSettings copy()
        {
            return new MBTileSettings()
            {
                MBTilesId = this.MBTilesId,
                FallbackUrl = this.FallbackUrl,
                XMin = this.XMin,
                XMax = this.XMax,
                YMin = this.YMin,
                YMax = this.YMax,
                MinZoomLevel = this.MinZoomLevel,
                MaxZoomLevel = this.MaxZoomLevel,
                ImageFormat = this.ImageFormat,
                ImportName = this.ImportName,
                ImportDescription = this.ImportDescription
            };                
        }

    }
}
