/*
 * Turns an HTTP response into a ResultBase carrying the reason phrase and success flag, and on
 * failure appends the error text from a JSON body when one can be read.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace lorledex.api.Helpers
{
    public static class RepositoryHelper
    {
        public static async Task<ResultBase> GetResult(HttpResponseMessage responseMessage)
        {
            var result = new ResultBase();

            // A null response skips every check and returns the newly constructed result as it
            // stands.
            if (responseMessage != null)
            {
                result.Message = responseMessage.ReasonPhrase;
                result.Success = responseMessage.IsSuccessStatusCode;

                if (!result.Success)
                {
                    // dig a bit deeper to see if we got something back from the api
                    string errorMessage = null;
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        // Any failure reading or parsing the body is swallowed, so the reason
                        // phrase alone is reported.
                        try
                        {
                            var responseContent = await responseMessage.Content.ReadAsStringAsync();
                            if (!string.IsNullOrEmpty(responseContent)) {
                                var responseBody = JsonSerializer.Deserialize<HttpResponseBodyError>(responseContent);

                                if (responseBody != null)
                                {
                                    errorMessage = responseBody.Error;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // For example, a 400 response whose body deserializes with Error "bad id"
                    // gives the message "Bad Request: bad id".
                    if (!string.IsNullOrEmpty(errorMessage))
                        result.Message = result.Message + ": " + errorMessage;
                }
            }

            return result;
        }
    }
}
