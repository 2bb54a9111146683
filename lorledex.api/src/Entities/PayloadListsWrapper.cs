/*
 * The api envelope for lists: a status and ListWrapper items under payload.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class PayloadListsWrapper
    {
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public IEnumerable<ListWrapper> Payload { get; set; }
    }
}
