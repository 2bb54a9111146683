using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The map of a project: its layers and the label sources of the layers.
    /// </summary>
    public class ProjectMap
    {
        [JsonPropertyName("layers")]
        public List<Layer> Layers { get; set; }

        [JsonPropertyName("labels")]
        public List<LabelSource> Labels { get; set; }
    }
}
