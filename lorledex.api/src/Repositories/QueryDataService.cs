/*
 * Reads and deletes an environment's queries over HTTP through the injected worker and endpoint
 * builder. GetQueries deserializes a status envelope straight from the response stream and unwraps
 * each query from its wrapper. DeleteQuery sends a delete by the query's Id and turns the HTTP
 * outcome into a DeleteResult. The two methods share no state beyond the injected dependencies.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public class QueryDataService : IQueryDataService
    {
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;

        public QueryDataService(
            IHttpWorker clientWorker,
            IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }

        /// <summary>
        /// A non-OK status gives an empty list. The token is not passed to the request.
        /// </summary>
        public async Task<List<Query>> GetQueries(string envId, CancellationToken token)
        {
            using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetQueriesUri(envId)).ConfigureAwait(false))
            {
                // MaxDepth 10000 lets deeply nested payloads through, well past the serializer's
                // default limit of 64.
                var options = new JsonSerializerOptions
                {
                    MaxDepth = 10000,
                };

                var wrapper = await JsonSerializer.DeserializeAsync<PayloadQueriesWrapper>(responseStream, options);

                if (wrapper.Status == System.Net.HttpStatusCode.OK)
                {
                    // Each wrapper gives exactly one list entry, so a wrapper without a query
                    // still adds a null entry.
                    return wrapper.Payload.Select(qw => qw.Query).ToList();
                }

                return new List<Query>();
            }
        }

        /// <summary>
        /// A null query gives a failed result without a request. The delete uses query.Id and
        /// CancellationToken.None, so it cannot be cancelled.
        /// </summary>
        public async Task<DeleteResult> DeleteQuery(string envId, Query query)
        {
            var result = new DeleteResult
            {
                Success = false
            };

            if (query == null)
            {
                return result;
            }

            var response = _clientWorker.DeleteAsync(
                _endpoints.GetDeleteQueryUri(envId, query.Id), CancellationToken.None);
            try
            {
                await Task.WhenAll(new[] { response });

                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // Success follows the HTTP status code, and the reason phrase becomes the
                    // message.
                    result.Message = response.Result.ReasonPhrase;
                    result.Success = response.Result.IsSuccessStatusCode;
                    // Message and Success are copied out before the response is disposed, so the
                    // returned result does not depend on the disposed response.
                    response.Result.Dispose();
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return result;
        }
    }
}
