/*
 * Lists, updates and fetches projects and saves or reads project definitions per environment.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public interface IProjectDataService
    {
        /// <summary>
        /// Takes the token first and the environment id second, unlike the other methods here.
        /// </summary>
        Task<List<Project>> GetProjects(CancellationToken token, string envId);
        Task<SaveResult?> UpdateProject(Project project, string envId);
        Task<SaveResult> SaveProjectDefinition(string envId, ProjectDefinitionWrapper projectDefinition);
        Task<ProjectDefinitionWrapper?> GetProjectDefinition(string envId, string projectId);
    }
}
