using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// One layer of a project map; layers are drawn in Zindex order.
    /// </summary>
    public class Layer
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("zindex")]
        public int Zindex { get; set; }

        [JsonPropertyName("layer_source")]
        public LayerSource LayerSource { get; set; }
    }
}
