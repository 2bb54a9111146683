/*
 * Lists an environment's queries, possibly as null, and deletes one query passed as a whole
 * object.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public interface IQueryDataService
    {
        Task<List<Query>?> GetQueries(string envId, CancellationToken token = default);
        Task<lorledex.entities.Base.DeleteResult> DeleteQuery(string envId, Query query);
    }
}
