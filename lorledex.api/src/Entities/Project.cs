/*
 * A project record with its id, last-change stamp, alias, map and profile rules under the api's
 * JSON keys.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A project: a map of dataset layers with its profile rules.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Read from and written to the underscore key _id.
        /// </summary>
        [JsonPropertyName("_id")]
        public string Id { get; set; }

        /// <summary>
        /// Nullable, so a record without _modified reads as null and is then left out when written.
        /// </summary>
        [JsonPropertyName("_modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? Modified { get; set; }

        [JsonPropertyName("_modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [JsonPropertyName("map")]
        public ProjectMap Map { get; set; }

        /// <summary>
        /// Written as null, not left out, when the list is null.
        /// </summary>
        [JsonPropertyName("profile_rules")]
        public List<ProfileRule> ProfileRules { get; set; }
    }
}
