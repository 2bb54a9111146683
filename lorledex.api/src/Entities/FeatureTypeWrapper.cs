/*
 * Pairs a feature type id with its full definition under the JSON keys feature_type_id and
 * details.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FeatureTypeWrapper
    {
        [JsonPropertyName("feature_type_id")]
        public string Id { get; set; }

        [JsonPropertyName("details")]
        public FeatureType FeatureType { get; set; }

    }
}
