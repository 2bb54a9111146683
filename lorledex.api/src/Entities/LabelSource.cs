/*
 * Names, under the key feature_type_id, the dataset a map label comes from.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class LabelSource
    {
        [JsonPropertyName("feature_type_id")]
        public string FeatureTypeId { get; set; }
    }
}
