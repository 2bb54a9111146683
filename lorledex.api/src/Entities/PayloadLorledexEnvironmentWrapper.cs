/*
 * The api envelope for environments: a status and a list of LorledexEnvironment under payload.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class PayloadLorledexEnvironmentWrapper
    {
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public List<LorledexEnvironment> Payload { get; set; }
    }
}
