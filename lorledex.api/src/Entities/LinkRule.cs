using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Links a dataset's records to records of the parent dataset Id.
    /// </summary>
    public class LinkRule
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
