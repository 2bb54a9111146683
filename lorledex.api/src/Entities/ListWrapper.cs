using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Pairs a list id with the list under the keys list_id and details.
    /// </summary>
    public class ListWrapper
    {
        [JsonPropertyName("list_id")]
        public string Id { get; set; }

        [JsonPropertyName("details")]
        public ListDTO List { get; set; }
    }
}
