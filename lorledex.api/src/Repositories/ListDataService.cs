/*
 * Fetches lists for an environment and records each in a process-wide cache shared by all
 * instances: a list plus an id-keyed dictionary, both guarded by one lock. GetList adds a fetched
 * list only when its id is new, while GetLists replaces an existing entry with the fresh copy.
 * Both methods return what the server sent rather than reading the cache back.
 */
using lorledex.api.Entities;
using lorledex.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api.Repositories
{
    public class ListDataService : IListDataService
    {
        private readonly IHttpWorker _clientWorker;
        private readonly IEndpoints _endpoints;

        public ListDataService(
            IHttpWorker clientWorker,
            IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }

        /// <summary>
        /// Lock object for both static collections; every change to lists and listsOnId happens
        /// inside it so the two stay in step.
        /// </summary>
        private static object listSemaphore = new object();
        private static List<ListDTO> lists = new List<ListDTO>();
        /// <summary>
        /// Maps list id to the same object held in lists, which lets GetLists find the entry to
        /// replace.
        /// </summary>
        private static Dictionary<string, ListDTO> listsOnId = new Dictionary<string, ListDTO>();

        public async Task<ListDTO> GetList(string envId, string id, CancellationToken token)
        {
            try
            {
                using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetSingleListUri(envId, id)).ConfigureAwait(false))
                {
                    var options = new JsonSerializerOptions
                    {
                        MaxDepth = 10000,
                    };

                    var wrapper = await JsonSerializer.DeserializeAsync<PayloadListsWrapper>(responseStream, options);

                    if (wrapper.Status == System.Net.HttpStatusCode.OK)
                    {
                        ListDTO list = null;
                        // An empty payload leaves list null, which is returned to the caller
                        // without touching the cache.
                        if (wrapper.Payload.Count() > 0)
                        {
                            list = wrapper.Payload.ElementAt(0).List;
                        }

                        lock (ListDataService.listSemaphore)
                        {
                            // Here an id already cached keeps its earlier object; only GetLists
                            // overwrites.
                            if (list != null && !ListDataService.listsOnId.ContainsKey(list.Id))
                            {
                                ListDataService.listsOnId.Add(list.Id, list);
                                ListDataService.lists.Add(list);
                            }
                        }

                        return list;
                    }
                }
            }
            catch (Exception)
            {               
                throw;
            }

            // Reached only when the wrapper status is not OK.
            return new ListDTO();
        }

        public async Task<List<ListDTO>> GetLists(string envId, CancellationToken token)
        {
            try
            {
                using (var responseStream = await _clientWorker.GetAsync(_endpoints.GetListsUri(envId)).ConfigureAwait(false))
                {
                    var options = new JsonSerializerOptions
                    {
                        MaxDepth = 10000,
                    };

                    var wrapper = await JsonSerializer.DeserializeAsync<PayloadListsWrapper>(responseStream, options);

                    if (wrapper.Status == System.Net.HttpStatusCode.OK)
                    {
                        // Keys here come from the wrapper's Id, whereas GetList keys on the list's
                        // own Id.
                        foreach(var wr in wrapper.Payload)
                        {
                            lock (ListDataService.listSemaphore)
                            {
                                if (!ListDataService.listsOnId.ContainsKey(wr.Id))
                                {
                                    ListDataService.listsOnId.Add(wr.Id, wr.List);
                                    ListDataService.lists.Add(wr.List);
                                }
                                else
                                {
                                    // Replacing removes the old object from lists (matched by
                                    // Equals) and appends the new one, so an updated list moves to
                                    // the end.
                                    ListDataService.lists.Remove(ListDataService.listsOnId[wr.Id]);
                                    ListDataService.lists.Add(wr.List);
                                    ListDataService.listsOnId[wr.Id] = wr.List;
                                }
                            }
                        }


                        // Returns the fresh lists in payload order, not the cached collection.
                        return wrapper.Payload.Select(l => l.List).ToList();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return new List<ListDTO>();
        }
    }
}
