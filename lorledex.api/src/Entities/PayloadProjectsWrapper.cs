/*
 * The api envelope for projects: a status and a list of Project under payload.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class PayloadProjectsWrapper
    {
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public List<Project> Payload { get; set; }
    }
}
