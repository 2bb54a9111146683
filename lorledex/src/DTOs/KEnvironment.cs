/*
 * Maps an environment's account and API identity fields from their snake_case JSON names to
 * properties for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace lorledex.DTOs;

public class KEnvironment
{
    [JsonPropertyName("account_alias")] public string Alias { get; set; }
    [JsonPropertyName("account_email")] public string Email { get; set; }
    [JsonPropertyName("account_id")] public string Id { get; set; }
    [JsonPropertyName("api_alias")] public string ApiAlias { get; set; }
    [JsonPropertyName("api_email")] public string ApiEmail { get; set; }
}
