/*
 * Reads and writes attachments over HTTP through four injected helpers. For each call, the
 * endpoints object builds the URI, the HTTP worker sends a GET, POST or PUT, and the JSON workers
 * convert the bodies. Read methods unwrap a PayloadResponse envelope and use its Payload only when
 * the envelope's Status is OK. Otherwise they return null or an empty list. Write methods return a
 * SaveResult that reflects the HTTP status of the response. The helpers are the only state, held
 * in readonly fields, and no call depends on an earlier one.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson.Entities;
using lorledex.interfaces;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace lorledex.inout.NewtonsoftJson.Repositories
{
    public class AttachmentDataService : IAttachmentDataService
    {
        #region Constructors
        /// <summary>
        /// Stores the collaborators as given. Every public method reaches the service only through
        /// these four objects.
        /// </summary>
        public AttachmentDataService(IHttpWorker clientWorker, IEndpoints endpoints, IJsonDeserializationWorker deserializationWorker, IJsonSerializationWorker serializationWorker)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
            _deserializationWorker = deserializationWorker;
            _serializationWorker = serializationWorker;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set once in the constructor and shared by all methods. The class keeps no other state
        /// between calls.
        /// </summary>
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;
        private readonly IJsonDeserializationWorker _deserializationWorker;
        private readonly IJsonSerializationWorker _serializationWorker;

        #endregion

        #region Methods
        public async Task<string> GetAttachmentSingle(string envId, string attachmentId, CancellationToken token)
        {
            // The worker's GET task yields the response body as a string, which is checked for
            // emptiness and then parsed below.
            var response = _clientWorker.GetAsync(_endpoints.GetAttachmentUri(envId, attachmentId), token, "attachmentService");

            try
            {
                // Awaiting passes a fault or a cancellation of the request to the caller as an
                // exception.
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // An empty body yields null, just as a non-OK envelope does, so callers cannot
                    // tell the two cases apart.
                    if (string.IsNullOrEmpty(response.Result)) return null;

                    // The body is expected to be an envelope carrying Status and Payload. The
                    // attachment itself sits inside Payload.
                    var payloadResult = _deserializationWorker.DeserializeSingle<PayloadResponse>(response.Result);

                    // If the envelope is missing, the Status is not OK or the Payload is null,
                    // control falls through to the final return null.
                    if (payloadResult != null && payloadResult.Status == HttpStatusCode.OK && payloadResult.Payload != null)
                    {
                        // Every property named "data" is renamed, while values are kept. For
                        // example {"data":{"a":1}} becomes {"metadata":{"a":1}}. The result is
                        // returned as a raw JSON string, not a parsed record.
                        return Rename(payloadResult.Payload as JToken, name => name == "data" ? "metadata" : name).ToString();
                    }
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    // Task.Exception is an AggregateException wrapping the task's failures.
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }
            return null;
        }

        /// <summary>
        /// Reuses the batch lookup with a one-element id array, so it follows the same envelope
        /// rules as GetAttachments.
        /// </summary>
        public async Task<KAttachment> GetAttachment(string envId, string attachmentId, CancellationToken token)
        {
            var attachments = await GetAttachments(envId, new string[] { attachmentId }, token);

            // Returns the first deserialized attachment if any came back, and null for an empty
            // list.
            if (attachments.Count() > 0) return attachments.ToList()[0];
            return null;
        }

        /// <summary>
        /// gets the attachments with the given ids in envId
        /// </summary>
        /// <param name="envId"></param>
        /// <param name="attachmentIds"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<IEnumerable<KAttachment>> GetAttachments(string envId, string[] attachmentIds, CancellationToken token)
        {
            // Returned for an empty body, a non-OK envelope or a Payload that is not a JSON array.
            var emptyResult = new List<KAttachment>();
            var response = _clientWorker.GetAsync(_endpoints.GetAttachmentsUri(envId, attachmentIds), token, "attachmentService");

            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    if (string.IsNullOrEmpty(response.Result)) return emptyResult;

                    var payloadResult = _deserializationWorker.DeserializeSingle<PayloadResponse>(response.Result);

                    // Only an array Payload is accepted. A single JSON object in Payload is not
                    // wrapped into a list and leads to the empty result.
                    if (payloadResult != null && payloadResult.Status == HttpStatusCode.OK && payloadResult.Payload is JArray)
                    {
                        // The array is turned back into JSON text because the deserialization
                        // worker takes a string, not a JToken.
                        var dataString = ((payloadResult.Payload as JArray))?.ToString();

                        return _deserializationWorker.Deserialize<KAttachment>(dataString);
                    }
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }
            return emptyResult;
        }

        /// <summary>
        /// gets the metadata of the attachments with the given ids in envId
        /// </summary>
        /// <param name="envId"></param>
        /// <param name="attachmentIds"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<IEnumerable<KAttachment>> GetAttachmentsMetadata(string envId, string[] attachmentIds, CancellationToken token)
        {
            var emptyResult = new List<KAttachment>();
            // The ids travel in the POST body as a JSON array, not in the URI. For example, new[]
            // { "a1", "b2" } becomes ["a1","b2"].
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(attachmentIds), Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "attachment", "attachment");

            // Unlike the GET calls, PostAsync yields the full HTTP response, so the body has to be
            // read separately below.
            var response = _clientWorker.PostAsync(_endpoints.GetAttachmentMetadataUri(envId), content, token);

            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // There is no empty-body check on this path, so an empty body goes straight to
                    // the deserializer.
                    var responseBody = await response.Result.Content.ReadAsStringAsync();

                    var payloadResult = _deserializationWorker.DeserializeSingle<PayloadResponse>(responseBody);

                    // Same envelope rule as GetAttachments: Status OK and an array Payload,
                    // otherwise the empty list.
                    if (payloadResult != null && payloadResult.Status == HttpStatusCode.OK && payloadResult.Payload is JArray)
                    {
                        var dataString = ((payloadResult.Payload as JArray))?.ToString();

                        return _deserializationWorker.Deserialize<KAttachment>(dataString);
                    }
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }
            return emptyResult;
        }

        public async Task<lorledex.entities.Base.SaveResult> CreateAttachment(string envId, String attachmentJson)
        {
            // Success starts as false, so an early return for missing input reports failure
            // without sending any request.
            var result = new lorledex.entities.Base.SaveResult { Success = false };

            // Null or empty JSON is rejected before a request is made. Other text is sent as it
            // is, without validation.
            if (String.IsNullOrEmpty(attachmentJson)) return result;

            var content = new StringContent(attachmentJson, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "attachment", "attachment");

            // CancellationToken.None means the caller cannot cancel this request.
            var response = _clientWorker.PostAsync(_endpoints.GetCreateAttachmentUri(envId), content, CancellationToken.None, "attachmentService");


            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // Unlike the other write methods, the message also names the HTTP method and
                    // request URI, for example "Created : POST " followed by the full URI.
                    result.Message = $"{response.Result.ReasonPhrase} : {response.Result.RequestMessage.Method} {response.Result.RequestMessage.RequestUri}";
                    // IsSuccessStatusCode is true only for status codes 200 to 299. A 4xx or 5xx
                    // reply therefore gives Success false and does not throw.
                    result.Success = response.Result.IsSuccessStatusCode;

                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// This overload serializes the KAttachment itself. Its Message holds only the reason
        /// phrase.
        /// </summary>
        public async Task<lorledex.entities.Base.SaveResult> CreateAttachment(string envId, KAttachment attachment)
        {
            var result = new lorledex.entities.Base.SaveResult { Success = false };

            if (attachment == null) return result;

            // The body content comes from the serialization worker rather than from the caller.
            var content = new StringContent(_serializationWorker.Serialize<KAttachment>(attachment), Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "attachment", "attachment");

            var response = _clientWorker.PostAsync(_endpoints.GetCreateAttachmentUri(envId), content, CancellationToken.None, "attachmentService");


            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    result.Message = response.Result.ReasonPhrase;
                    result.Success = response.Result.IsSuccessStatusCode;

                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Sends a PUT instead of a POST. The target URI is built from attachment.Id, so that id
        /// selects the record to replace.
        /// </summary>
        public async Task<lorledex.entities.Base.SaveResult> UpdateAttachment(string envId, KAttachment attachment)
        {
            var result = new lorledex.entities.Base.SaveResult { Success = false };

            if (attachment == null) return result;

            var content = new StringContent(_serializationWorker.Serialize<KAttachment>(attachment), Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "attachment", "attachment");

            // The id in the URI comes from the object, so it always matches the serialized body.
            var response = _clientWorker.PutAsync(_endpoints.GetUpdateAttachmentUri(envId, attachment.Id), content, CancellationToken.None, "attachmentService");

            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    result.Message = response.Result.ReasonPhrase;
                    result.Success = response.Result.IsSuccessStatusCode;
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The id in the URI comes from attachmentId and not from the JSON text, so the two are not
        /// checked against each other.
        /// </summary>
        public async Task<lorledex.entities.Base.SaveResult> UpdateAttachment(string envId, String attachmentId, String attachmentJson)
        {
            var result = new lorledex.entities.Base.SaveResult { Success = false };

            // Null or empty JSON returns Success false without sending a request, as in the JSON
            // CreateAttachment overload.
            if (String.IsNullOrEmpty(attachmentJson)) return result;

            var content = new StringContent(attachmentJson, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "attachment", "attachment");

            var response = _clientWorker.PutAsync(_endpoints.GetUpdateAttachmentUri(envId, attachmentId), content, CancellationToken.None, "attachmentService");

            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    result.Message = response.Result.ReasonPhrase;
                    result.Success = response.Result.IsSuccessStatusCode;
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Rebuilds the token tree recursively and applies map to every property name at every
        /// depth. Arrays and objects are rebuilt element by element, and all other tokens are
        /// returned as they are. For example, {"data":[{"data":1}]} becomes
        /// {"metadata":[{"metadata":1}]}. A null json falls through the three type checks and comes
        /// back as null.
        /// </summary>
        static JToken Rename(JToken json, Func<string, string> map)
        {
            if (json is JProperty prop)
                return new JProperty(map(prop.Name), Rename(prop.Value, map));

            if (json is JArray arr)
                return new JArray(arr.Select(el => Rename(el, map)));

            if (json is JObject obj)
                return new JObject(obj.Properties().Select(el => Rename(el, map)));

            // Primitive values such as strings, numbers, booleans and nulls have no names to
            // rename and end the recursion here.
            return json;
        }
        #endregion
    }
}
