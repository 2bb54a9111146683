using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// What a layer shows. Type "feature" is a dataset; with a FormId it is a form (flavour) of the
    /// dataset FeatureTypeId.
    /// </summary>
    public class LayerSource
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("feature_type_id")]
        public string FeatureTypeId { get; set; }

        [JsonPropertyName("form_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FormId { get; set; }

        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [JsonPropertyName("description")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Description { get; set; }
    }
}
