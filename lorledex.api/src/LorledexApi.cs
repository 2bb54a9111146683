/*
 * Fetches an environment by id through the auth data service and returns it, logging each step.
 * Any exception during the lookup is logged rather than passed on, so errors and missing
 * environments reach the caller as one generic exception.
 */
using Microsoft.Extensions.Logging;
using lorledex.api.Entities;
using lorledex.api.Repositories;

namespace lorledex.api
{
    public class LorledexApi : ILorledexApi
    {
        private readonly ILogger<LorledexApi> _logger;
        private readonly IAuthDataService _authDataService;

        public LorledexApi(ILogger<LorledexApi> logger, IAuthDataService authDataService)
        {
            _logger = logger;
            _authDataService= authDataService;

        }

        public async Task<LorledexEnvironment> ValidateEnvironment(string envId)
        {
            LorledexEnvironment? env = null;
            _logger.LogInformation("Validating Environment - " + envId);

            var getEnvironmentTask = _authDataService.GetEnvironment(envId);

            try
            {
                // If the lookup task faults, awaiting it rethrows here, so the catch below logs
                // the error and env stays null.
                await Task.WhenAll(getEnvironmentTask);

                if (getEnvironmentTask.Status == TaskStatus.RanToCompletion)
                {
                    env = getEnvironmentTask.Result;
                }
                else if(getEnvironmentTask.Status == TaskStatus.Faulted)
                {
                    _logger.LogCritical("Error validating Environment '" + envId + "'");
                }
            }
            catch (Exception)
            {
                _logger.LogCritical("Error validating Environment '" + envId + "'");
            }

            // A failed lookup and a lookup that returns null both end in the same "does not exist"
            // exception.
            if(env == null)
            {
                throw new Exception("Environment '" + envId + "' does not exist");
            }
            _logger.LogInformation($"Environment is valid - {env.Alias} ({env.Email})");

            return env;
        }

    }
}
