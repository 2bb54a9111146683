/*
 * Reads environments: one by id, possibly null, or all of them.
 */
using System.Collections.Generic;
using lorledex.api.Entities;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public interface IAuthDataService
    {
        Task<LorledexEnvironment?> GetEnvironment(string envId);
        Task<IEnumerable<LorledexEnvironment>> GetEnvironments();
    }
}
