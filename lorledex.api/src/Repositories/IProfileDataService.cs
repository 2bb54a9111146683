/*
 * Lists, fetches and deletes feature types, called profiles here, per environment; GetProfiles
 * comes with and without a summary flag.
 */
using System.Collections.Generic;
using lorledex.api.Entities;
using lorledex.entities.Base;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public interface IProfileDataService
    {
        /// <summary>
        /// Only the delete has a defaulted token, so callers may omit it.
        /// </summary>
        public Task<DeleteResult> DeleteProfileDataset(string envId, string featureTypeId, CancellationToken token = default);
        public Task<List<FeatureType>> GetProfiles(string envId, CancellationToken token);
        public Task<List<FeatureType>> GetProfiles(string envId, bool summary, CancellationToken token);
        public Task<FeatureType> GetProfile(string envId, string featureTypeId, CancellationToken token);
    }
}
