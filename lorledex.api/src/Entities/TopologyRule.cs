/*
 * Describes a topology rule in snake_case JSON: a node type, a target dataset with its list of
 * target nodes, a filter flag and source and target field ids, with multiple_nodes and the field
 * ids omitted when null. copy() produces a rule whose node list can be edited without touching the
 * source.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities;

public class TopologyRule
{
    #region [Properties]
    [JsonPropertyName("node_type")]
    public string? NodeType { get; set; }

    [JsonPropertyName("target_dataset")]
    public string? TargetDatasetId { get; set; }

    [JsonPropertyName("target_nodes")]
    public List<string> TargetNodes { get; set; }

    [JsonPropertyName("multiple_nodes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MultipleNodes { get; set; }

    [JsonPropertyName("has_filter")]
    public bool HasFilter { get; set; }

    [JsonPropertyName("source_field")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFieldId { get; set; }

    [JsonPropertyName("target_field")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetFieldId { get; set; }

    #endregion

    /// <summary>
    /// A null TargetNodes becomes an empty list, so the copy never holds a null list.
    /// </summary>
    public TopologyRule copy()
    {
        return new TopologyRule()
        {
            NodeType = this.NodeType,
            TargetDatasetId = this.TargetDatasetId,
            TargetNodes = this.TargetNodes == null ? new List<string>() : new List<string>(this.TargetNodes),
            MultipleNodes = this.MultipleNodes
        };
    }
}
