/*
 * Fetches the environment list from the environments endpoint and resolves a single environment by
 * id, falling back to alias. GetEnvironments unwraps a status-bearing payload and returns an empty
 * list when the status is not OK.
 */
using lorledex.api.Entities;
using lorledex.interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public class AuthDataService : IAuthDataService
    {
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;

        public AuthDataService(
            IHttpWorker clientWorker,
            IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }

        public async Task<LorledexEnvironment> GetEnvironment(string envId)
        {
            LorledexEnvironment environment = null;

            var environments = await this.GetEnvironments();
            // Id is tried before Alias, so an environment whose Id equals another's Alias wins; no
            // match on either returns null.
            environment = environment ?? environments.FirstOrDefault(e => e.Id == envId);
            environment = environment ?? environments.FirstOrDefault(e => e.Alias == envId);
            
            return environment;
        }

        public async Task<IEnumerable<LorledexEnvironment>> GetEnvironments()
        {
            // The worker's stream is disposed once deserialization finishes.
            using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetEnvironmentsUri()).ConfigureAwait(false))
            {
                // Raising MaxDepth to 10000 lets deeply nested payloads deserialize instead of
                // failing at the serializer's default depth limit.
                var options = new JsonSerializerOptions
                {
                    MaxDepth = 10000,
                };

                var wrapper = await JsonSerializer.DeserializeAsync<PayloadLorledexEnvironmentWrapper>(responseStream, options);

                if (wrapper.Status == System.Net.HttpStatusCode.OK)
                {
                    return wrapper.Payload;
                }

                return new List<LorledexEnvironment>();
            }
        }

    }
}
