using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// The body of a failed api response.
    /// </summary>
    public class HttpResponseBodyError
    {
        [JsonPropertyName("error")]
        public string Error { get; set; }
    }
}
