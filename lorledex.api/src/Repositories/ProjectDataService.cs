/*
 * Lists, updates, imports and exports projects for an environment over HTTP. Writes serialize the
 * object to JSON, wrap it as application/json content, have the worker add a content-disposition
 * header, and send it; the result carries the response's reason phrase and success flag.
 * UpdateProject stamps modification time and user on the project before serializing, so those
 * fields travel in the request. GetProjectDefinition unwraps a status envelope and then parses its
 * payload text as a definition.
 */
using lorledex.api.Entities;
using lorledex.api.Helpers;
using lorledex.entities.Base;
using lorledex.interfaces;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public class ProjectDataService : IProjectDataService
    {
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;

        public ProjectDataService(
            IHttpWorker clientWorker,
            IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }

        public async Task<List<Project>> GetProjects(CancellationToken token, string envId)
        {
            using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetProjectsUri(envId)).ConfigureAwait(false))
            {
                var options = new JsonSerializerOptions
                {
                    MaxDepth = 10000,
                };

                var wrapper = await JsonSerializer.DeserializeAsync<PayloadProjectsWrapper>(responseStream, options);

                if (wrapper.Status == System.Net.HttpStatusCode.OK)
                {
                    // The payload list is returned as deserialized; a non-OK status gives an empty
                    // list.
                    return wrapper.Payload;
                }

                return new List<Project>();
            }
        }

        public async Task<SaveResult> UpdateProject(Project project, string envId)
        {
            var result = new SaveResult { Success = false };

            // A null project or empty environment id returns a failed result without a request.
            if (project == null || string.IsNullOrEmpty(envId))
            {
                return result;
            }

            // Update the history
            project.Modified = DateTime.Now;
            // Together with the local-time Modified stamp above, this changes the caller's project
            // before sending, so the new values stay on it even if the PUT fails.
            project.ModifiedBy = AuthHelper.GetEditingUsername();

            var serialized = JsonSerializer.Serialize(project);
            var content = new StringContent(serialized, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "project", "project");

            // The project Id goes into the URI as well as the serialized body;
            // CancellationToken.None means the call cannot be cancelled.
            var response = _clientWorker.PutAsync(
                _endpoints.GetUpdateProjectUri(envId, project.Id), content, CancellationToken.None);
            try
            {
                await Task.WhenAll(new[] { response });

                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // On completion the result takes the reason phrase and whether the status code
                    // indicates success.
                    result.Message = response.Result.ReasonPhrase;
                    result.Success = response.Result.IsSuccessStatusCode;
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public async Task<SaveResult> SaveProjectDefinition(string envId, ProjectDefinitionWrapper projectDefinition)
        {
            var result = new SaveResult { Success = false };

            // Only a null definition is rejected here; unlike UpdateProject, envId is not checked.
            if (projectDefinition == null)
            {
                return result;
            }

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            var serialized = JsonSerializer.Serialize(projectDefinition, options);
            var content = new StringContent(serialized, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(content, "projectdefinition", "projectdefinition");

            // The definition is posted to the import endpoint, with the same reason phrase and
            // success handling as UpdateProject.
            var response = _clientWorker.PostAsync(_endpoints.GetImportProjectDefinitionUri(envId), content, CancellationToken.None);

            try
            {
                await Task.WhenAll(new[] { response });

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
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public async Task<ProjectDefinitionWrapper> GetProjectDefinition(string envId, string projectId)
        {
            // An empty environment or project id returns null without a request.
            if (string.IsNullOrEmpty(envId) || string.IsNullOrEmpty(projectId))
            {
                return null;
            }

            var jsonPayload = _clientWorker.GetAsync(_endpoints.GetProjectDefinitionUri(envId, projectId), CancellationToken.None);
            try
            {
                await Task.WhenAll(new[] { jsonPayload });

                if (jsonPayload.Status == TaskStatus.RanToCompletion)
                {
                    // The body is parsed twice: first as the envelope, then its Payload, converted
                    // back to text with ToString, as the definition.
                    var payloadResponse = JsonSerializer.Deserialize<PayloadResponse>(jsonPayload.Result);
                    if (payloadResponse != null && payloadResponse.Status == System.Net.HttpStatusCode.OK)
                    {
                        var projectDefinition = JsonSerializer.Deserialize<ProjectDefinitionWrapper>(payloadResponse.Payload.ToString());
                        // An OK envelope whose payload lacks a definition or its Project throws,
                        // naming the project id.
                        if (projectDefinition == null || projectDefinition.Project == null)
                        {
                            throw new Exception("Error getting project definition id: " + projectId);
                        }

                        return projectDefinition;
                    }
                }
                else if (jsonPayload.Status == TaskStatus.Faulted)
                {
                    throw jsonPayload.Exception;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Reached when the envelope is null or its status is not OK.
            return null;
        }

    }
}
