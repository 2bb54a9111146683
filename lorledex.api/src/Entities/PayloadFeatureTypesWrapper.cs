/*
 * The api envelope for feature types: a status and FeatureTypeWrapper items under payload.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class PayloadFeatureTypesWrapper
    {
        /// <summary>
        /// Read from a JSON number by default, so 200 becomes HttpStatusCode.OK.
        /// </summary>
        [JsonPropertyName("status")]
        public HttpStatusCode Status { get; set; }

        [JsonPropertyName("payload")]
        public IEnumerable<FeatureTypeWrapper> Payload { get; set; }
    }
}
