/*
 * A topology rule read from and written to JSON with snake_case names. It ties a node type to a
 * target dataset, its nodes, and source and target fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.entities
{
    public class TopologyRule
    {
        [JsonPropertyName("node_type")]
        public string NodeType { get; set; }

        [JsonPropertyName("target_dataset")]
        public string TargetDatasetId { get; set; }

        [JsonPropertyName("target_nodes")]
        public List<string> TargetNodes { get; set; }

        [JsonPropertyName("multiple_nodes")]
        public bool? MultipleNodes { get; set; }

        [JsonPropertyName("has_filter")]
        public bool HasFilter { get; set; }

        [JsonPropertyName("source_field")]
        public string SourceFieldId { get; set; }

        [JsonPropertyName("target_field")]
        public string TargetFieldId { get; set; }

        /// <summary>
        /// Copies only the node type, target dataset, target nodes and MultipleNodes; HasFilter and
        /// both field ids keep their defaults. TargetNodes becomes a new list, and a null list
        /// becomes an empty one.
        /// </summary>
        public TopologyRule copy()
        {
            return new TopologyRule()
            {
                NodeType = NodeType,
                TargetDatasetId = TargetDatasetId,
                TargetNodes = TargetNodes != null ? new List<string>(TargetNodes) : new List<string>(),
                MultipleNodes = MultipleNodes
            };
        }
    }
}
