using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A saved query: a filter Expression over the dataset FeatureTypeId.
    /// </summary>
    public class Query
    {
        [JsonPropertyName("_id")]
        public string Id { get; set; }

        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [JsonPropertyName("feature_type_id")]
        public string FeatureTypeId { get; set; }

        [JsonPropertyName("expression")]
        public Expression Expression { get; set; }
    }
}
