using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A pick list: the values a list field allows.
    /// </summary>
    public class ListDTO
    {
        [JsonPropertyName("_id")]
        public string Id { get; set; }

        [JsonPropertyName("values")]
        public List<string> Values { get; set; }

        /// <summary>
        /// The list items with their display aliases; exports read them for --listvalue display|both.
        /// </summary>
        [JsonPropertyName("items")]
        public List<KListItem> Items { get; set; }
    }
}
