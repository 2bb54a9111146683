/*
 * Names, under feature_type_id, the dataset a project profile rule applies to.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class ProfileRule
    {
        [JsonPropertyName("feature_type_id")]
        public string FeatureTypeId { get; set; }
    }
}
