/*
 * The api envelope for saved queries: a status and QueryWrapper items under payload.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class PayloadQueriesWrapper
    {
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public IEnumerable<QueryWrapper> Payload { get; set; }
    }
}
