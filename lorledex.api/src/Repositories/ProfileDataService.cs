/*
 * Reads feature types for an environment and deletes a feature type's dataset over HTTP. The list
 * call deserializes a streamed status wrapper, while the single call parses a JSON string twice,
 * first the envelope and then its payload text. Delete reports the response's reason phrase and
 * success flag.
 */
using lorledex.api.Entities;
using lorledex.api.Helpers;
using lorledex.entities.Base;
using lorledex.interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public class ProfileDataService : IProfileDataService
    {
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;

        public ProfileDataService(
            IHttpWorker clientWorker,
            IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }

        public async Task<List<FeatureType>> GetProfiles(string envId, CancellationToken token)
        {
            // Defaults to full rather than summary feature types.
            return await GetProfiles(envId, false, token);
        }

        public async Task<List<FeatureType>> GetProfiles(string envId, bool summary, CancellationToken token)
        {
            // The summary flag is handed to the endpoint builder, which shapes the URI; the
            // payload is unwrapped the same way either way.
            using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetFeatureTypesUri(envId, summary)).ConfigureAwait(false))
            {
                var options = new JsonSerializerOptions
                {
                    MaxDepth = 10000,
                };

                var wrapper = await JsonSerializer.DeserializeAsync<PayloadFeatureTypesWrapper>(responseStream, options);

                if (wrapper.Status == System.Net.HttpStatusCode.OK)
                {
                    return wrapper.Payload.Select(l => l.FeatureType).ToList();
                }

                return new List<FeatureType>();
            }
        }

        public async Task<FeatureType> GetProfile(string envId, string featureTypeId, CancellationToken token)
        {
            // This GetAsync overload returns the body as a string rather than a stream, and it
            // receives the caller's token.
            var responseJson = await _clientWorker.GetAsync(_endpoints.GetSingleFeatureTypeUri(envId, featureTypeId), token);

            if (string.IsNullOrEmpty(responseJson))
            {
                return null;
            }

            // The envelope's Payload is turned back into text with ToString and deserialized again
            // as a collection of wrappers.
            var featureTypeWrappers = JsonSerializer.Deserialize<IEnumerable<FeatureTypeWrapper>>((JsonSerializer.Deserialize<PayloadResponse>(responseJson)).Payload.ToString());
            // Only the first wrapper is used; an empty array gives null.
            if (featureTypeWrappers.ToList().Count > 0)
            {
                return featureTypeWrappers.ElementAt(0).FeatureType;
            }

            return null;
        }

        public async Task<DeleteResult> DeleteProfileDataset(string envId, string featureTypeId, CancellationToken token)
        {
            var result = new DeleteResult
            {
                Success = false
            };

            // A missing feature type id returns the failed result without sending a request.
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return result;
            }

            // CancellationToken.None is passed, so the caller's token cannot cancel the delete.
            var response = _clientWorker.DeleteAsync(
                _endpoints.GetDeleteFeatureTypeDatasetUri(envId, featureTypeId), CancellationToken.None);
            try
            {
                await Task.WhenAll(new[] { response });

                // On completion the result takes the reason phrase and whether the status code
                // indicates success.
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

        private static void UpdateFormProperties(IEnumerable<Profile> profiles)
        {
            foreach (var profile in profiles)
            {
                UpdateFormProperties(profile);
            }
        }

        private static void UpdateFormProperties(Profile profile)
        {
        }

    }
}
