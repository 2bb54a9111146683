/*
 * Account details returned by the API, mapped from snake_case JSON keys. The api_ keys fill
 * ApiAlias and ApiEmail, while the account_ keys fill Alias, Email and Id.
 */
using lorledex.entities;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class LorledexEnvironment
    {
        [JsonPropertyName("api_alias")]
        public string ApiAlias { get; set; }
        [JsonPropertyName("api_email")]
        public string ApiEmail { get; set; }
        [JsonPropertyName("account_alias")]
        public string Alias { get; set; }
        [JsonPropertyName("account_email")]
        public string Email { get; set; }
        [JsonPropertyName("account_id")]
        public string Id { get; set; }
        /// <summary>
        /// Read and written through StringJsonConverter rather than the default string handling.
        /// </summary>
        [JsonPropertyName("organisation_id")]
        [JsonConverter(typeof(StringJsonConverter))]
        public string OrganisationId { get; set; }
    }
}
