/*
 * Carries one of the two kinds of package definitions. Each typed constructor fills one sequence
 * and leaves the other null. Neither property has a WhenWritingNull condition, so the unset one is
 * written as null under default serializer options.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The definitions file of a KPK package: either dataset definitions or project definitions.
    /// </summary>
    public class KpkFileDefinitions
    {
        /// <summary>
        /// Lets the serializer create an instance with both sequences null before it fills them
        /// from JSON.
        /// </summary>
        public KpkFileDefinitions()
        {
        }

        public KpkFileDefinitions(IEnumerable<DatasetDefinitionWrapper> datasetDefinitions)
        {
            DatasetDefinitions = datasetDefinitions;
        }

        public KpkFileDefinitions(IEnumerable<ProjectDefinitionWrapper> projectDefinitions)
        {
            ProjectDefinitions = projectDefinitions;
        }

        [JsonPropertyName("dataset_definitions")]
        public IEnumerable<DatasetDefinitionWrapper> DatasetDefinitions { get; set; }

        [JsonPropertyName("project_definitions")]
        public IEnumerable<ProjectDefinitionWrapper> ProjectDefinitions { get; set; }
    }
}
