using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A project definition as the packaging api sends and takes it.
    /// </summary>
    public class ProjectDefinitionWrapper
    {
        [JsonPropertyName("project")]
        public Project Project { get; set; }

        /// <summary>
        /// The definitions of the project's datasets, with their lists and queries.
        /// </summary>
        [JsonPropertyName("datasets")]
        public IEnumerable<DatasetDefinitionWrapper> Datasets { get; set; }
    }
}
