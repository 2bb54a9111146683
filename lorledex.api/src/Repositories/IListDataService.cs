using System.Collections.Generic;
using System.Threading.Tasks;
using lorledex.api.Entities;

namespace lorledex.api.Repositories
{
    /// <summary>
    /// Reads lists for an environment. The implementation does not pass the token on, so it cannot
    /// cancel either call.
    /// </summary>
    public interface IListDataService
    {
        Task<ListDTO> GetList(string envId, string id, CancellationToken token = default);
        Task<List<ListDTO>> GetLists(string envId, CancellationToken token);
    }
}
