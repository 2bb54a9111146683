/*
 * Logs each outgoing request and its response at debug level as a link in an HTTP handler chain,
 * tagging both lines with the same number, and logs then rethrows any exception raised further
 * down the chain.
 */
using lorledex.api.Helpers;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api
{
    public class LoggingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public LoggingHandler(ILogger logger)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Next(1000) returns 0 to 999, so the tag ranges from 1 to 1000; concurrent requests
            // can share a tag, so it pairs lines only loosely.
            var random = new Random(Guid.NewGuid().GetHashCode());
            var requestId = random.Next(1000) + 1;

            _logger.LogDebug($"[REQUEST_{requestId}] {request}");

            try
            {
                var response = await base.SendAsync(request, cancellationToken);

                _logger.LogDebug($"[RESPONSE_{requestId}] {response}");

                return response;
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Failed to get response: {ex}");

                throw;
            }
        }
    }
}
