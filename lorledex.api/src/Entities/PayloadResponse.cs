using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The api's envelope with an untyped payload; Payload.ToString() gives the payload's JSON
    /// (a JsonElement with System.Text.Json, a JToken with Newtonsoft).
    /// </summary>
    public class PayloadResponse
    {
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public object Payload { get; set; }
    }
}
