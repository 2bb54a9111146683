using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Holds a query under the key details.
    /// </summary>
    public class QueryWrapper
    {
        [JsonPropertyName("details")]
        public Query Query { get; set; }
    }
}
