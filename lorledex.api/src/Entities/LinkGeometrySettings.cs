/*
 * Holds one Type string, read and written as the JSON key type.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class LinkGeometrySettings
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

    }
}
