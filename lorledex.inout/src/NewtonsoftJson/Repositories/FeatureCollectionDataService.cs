/*
 * Acts as an HTTP client for a remote feature service, with every request going through an
 * injected HTTP worker and every URI built by an injected endpoint builder. Reads return a record
 * count or raw response streams of feature or transaction pages. Plain paging uses GET, and
 * filtered queries POST a JSON-serialized Expression. Writes upload a local feature collection
 * file, or a serialized feature type or dataset definition, to the URI that matches the chosen
 * create, refresh, merge, link or replicate operation. The export path pages through the service
 * 1000 records at a time and reshapes each record into a GeoJSON feature. It writes the result to
 * a new temporary file and returns that file's path.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.api.Helpers;
using lorledex.entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using lorledex.interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace lorledex.inout.NewtonsoftJson.Repositories
{
    /// <summary>
    /// Each public method builds its own URI, content and options per call. The instance holds only
    /// the two collaborators set in the constructor.
    /// </summary>
    public class FeatureCollectionDataService : IFeatureCollectionDataService
    {
        #region attributes
        /// <summary>
        /// Every network call in this class goes through this worker. It also adds the content-type
        /// and content-disposition headers to outgoing content.
        /// </summary>
        private readonly IHttpWorker _clientWorker;
        /// <summary>
        /// Turns environment id, feature type id, paging values and modes into request URIs, so no
        /// URL text is assembled in this class.
        /// </summary>
        private readonly IEndpoints _endpoints;
        #endregion

        #region constructor
        /// <summary>
        /// Both collaborators are stored without null checks, so a missing one only fails when the
        /// first request is made.
        /// </summary>
        public FeatureCollectionDataService(IHttpWorker clientWorker, IEndpoints endpoints)
        {
            _clientWorker = clientWorker;
            _endpoints = endpoints;
        }
        #endregion

        #region overrides
        /// <summary>
        /// Returns 0 without any request when featureTypeId is null or empty. Otherwise it parses
        /// the count response as a PayloadResponse envelope, and only when the envelope's Status is
        /// OK does it parse the payload into a RecordCountWrapper. A null envelope or any other
        /// status also yields 0, so a caller sees the same value for an empty dataset and for a
        /// non-OK reply.
        /// </summary>
        public async Task<int> GetFeatureCount(string envId, string featureTypeId, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return 0;
            }

            // The request is started before the try block and awaited inside it, so a failed
            // request surfaces as an exception to the caller rather than as a 0 count.
            var getCountTask = _clientWorker.GetAsync(_endpoints.GetDatasetCountUri(envId, featureTypeId), token);
            try
            {
                await Task.WhenAll(getCountTask);
                if (getCountTask.Status == TaskStatus.RanToCompletion)
                {
                    // The payload is turned back into JSON text and parsed a second time into the
                    // concrete count wrapper, because the envelope itself carries no typed
                    // payload.
                    var payloadResponseTemp = JsonSerializer.Deserialize<PayloadResponse>(getCountTask.Result);
                    if (payloadResponseTemp != null && payloadResponseTemp.Status == System.Net.HttpStatusCode.OK)
                    {
                        var countWrapper = JsonSerializer.Deserialize<RecordCountWrapper>(payloadResponseTemp.Payload.ToString());
                        return countWrapper.Count;
                    }
                }
                else if (getCountTask.Status == TaskStatus.Faulted)
                {
                    throw getCountTask.Exception;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return 0;
        }

        /// <summary>
        /// Offset paging: asks for `limit` records starting at `offset`. Returns null when
        /// featureTypeId is empty. The export loop below disposes the returned stream through its
        /// StreamReader.
        /// </summary>
        public async Task<Stream> GetFeaturesAsStream(string envId, string featureTypeId, int offset, int limit, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            return await _clientWorker.GetStreamAsync(_endpoints.GetFeaturesUri(envId, featureTypeId, offset, limit, false), token);
        }

        /// <summary>
        /// Keyset paging: previousId is the last feature id seen on the previous page, so the
        /// server continues after it instead of skipping by offset.
        /// </summary>
        public async Task<Stream> GetFeaturesAsStreamWithPreviousId(string envId, string featureTypeId, string previousId, int limit, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            return await _clientWorker.GetStreamAsync(_endpoints.GetFeaturesWithPreviousIdUri(envId, featureTypeId, previousId, limit, false), token);
        }

        /// <summary>
        /// Filtered offset paging. The Expression is serialized to JSON and posted instead of being
        /// encoded in the URI, and the response body stream is returned to the caller.
        /// </summary>
        public async Task<Stream> GetFeaturesAsStreamWithFilter(string envId, string featureTypeId, int offset, int limit, Expression filter, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            // Relaxed escaping keeps characters such as accented letters, <, > and & literal in
            // the posted filter JSON. Indentation changes only the layout, not the values.
            JsonSerializerOptions _serializationOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            var filterStringContent = JsonSerializer.Serialize<Expression>(filter, _serializationOptions);
            StringContent strContent = new StringContent(filterStringContent, Encoding.UTF8, "application/json");
            // Tags the JSON part with the name and file name "ast", which the query endpoint
            // receives alongside the body.
            _clientWorker.AddContentDispositionHeader(strContent, "ast", "ast");

            var queryResponse = await _clientWorker.PostAsync(_endpoints.GetQueryFeaturesUri(envId, featureTypeId, offset, limit), strContent, token);
            return await queryResponse.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Transaction-history counterpart of GetFeaturesAsStream, paged by offset and limit.
        /// Returns null when featureTypeId is empty.
        /// </summary>
        public async Task<Stream> GetFeatureTransactionsAsStream(string envId, string featureTypeId, int offset, int limit, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            return await _clientWorker.GetStreamAsync(_endpoints.GetFeatureTransactionsUri(envId, featureTypeId, offset, limit, false), token);
        }

        /// <summary>
        /// Keyset paging for transaction history needs two cursors: the last feature id and the
        /// last transaction id of the previous page. The export loop only calls this once both are
        /// non-null.
        /// </summary>
        public async Task<Stream> GetFeatureTransactionsAsStreamWithPreviousId(string envId, string featureTypeId, string previousId, string previousTransId, int limit, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            return await _clientWorker.GetStreamAsync(_endpoints.GetFeatureTransactionssWithPreviousIdUri(envId, featureTypeId, previousId, previousTransId,limit, false), token);
        }

        /// <summary>
        /// Filtered transaction history paged by offset. Apart from the query URI, it follows the
        /// same serialize, tag and post steps as GetFeaturesAsStreamWithFilter.
        /// </summary>
        public async Task<Stream> GetFeatureTransactionsAsStreamWithFilter(string envId, string featureTypeId, int offset, int limit, Expression filter, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            JsonSerializerOptions _serializationOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            var filterStringContent = JsonSerializer.Serialize<Expression>(filter, _serializationOptions);
            StringContent strContent = new StringContent(filterStringContent, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(strContent, "ast", "ast");

            var queryResponse = await _clientWorker.PostAsync(_endpoints.GetQueryFeatureTransactionsUri(envId, featureTypeId, offset, limit), strContent, token);
            return await queryResponse.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Filtered transaction history paged by the feature and transaction id pair. It uses
        /// default serializer options, so non-ASCII characters in the filter are escaped and the
        /// JSON is not indented, but the values sent are the same.
        /// </summary>
        public async Task<Stream> GetFeatureTransactionsAsStreamWithFilterAndPrevousId(string envId, string featureTypeId, string previousId, string previousTransId, int limit,  Expression filter, CancellationToken token)
        {
            if (string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }

            var filterStringContent = JsonSerializer.Serialize<Expression>(filter);
            StringContent strContent = new StringContent(filterStringContent, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(strContent, "ast", "ast");

            var queryResponse = await _clientWorker.PostAsync(_endpoints.GetQueryFeatureTransactionsWithPreviousIdUri(envId, featureTypeId, previousId, previousTransId, limit), strContent, token);
            return await queryResponse.Content.ReadAsStreamAsync();
        }

        #region create/refresh/merge
        /// <summary>
        /// Shared upload path for every create, refresh and merge variant; only the URI differs
        /// between them. It returns Success=false without touching disk or network when either path
        /// is null or empty. Otherwise it streams the file as the request body and copies the
        /// response body into importLogFilePath. File.Open throws if the collection file does not
        /// exist.
        /// </summary>
        private async Task<ResultBase> SaveFeatureCollection(string featureCollectionJsonFile, string importLogFilePath, Uri uri)
        {
            var result = new ResultBase { Success = false };
            if (string.IsNullOrEmpty(featureCollectionJsonFile) || string.IsNullOrEmpty(importLogFilePath))
            {
                return result;
            }

            // The file stream and its StreamContent stay open until the response has been copied,
            // because the body is read from the file while the request is sent.
            using (var featureCollectionStream = File.Open(featureCollectionJsonFile, FileMode.Open, FileAccess.Read))
            using (var featureCollectionStreamContent = new StreamContent(featureCollectionStream))
            {
                _clientWorker.AddContentType(featureCollectionStreamContent);
                _clientWorker.AddContentDispositionHeader(featureCollectionStreamContent, "featurecollection", "featurecollection.json");

                // No token is accepted from callers, so an upload cannot be cancelled from
                // outside.
                var token = CancellationToken.None;
                var response = _clientWorker.PostAsyncStreamResponse(uri, featureCollectionStreamContent, token);
                try
                {
                    await Task.WhenAll(response);
                    if (response.Status == TaskStatus.RanToCompletion)
                    {
                        // File.Create overwrites an existing log file, so repeated imports to the
                        // same log path keep only the latest response.
                        using (var fileStream = File.Create(importLogFilePath))
                        {
                            await response.Result.CopyToAsync(fileStream);
                        }
                        // Success is set once the response body has been copied. This method does
                        // not inspect that body, so the server's verdict on the import has to be
                        // read from the log file.
                        result.Success = true;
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
            }

            return result;
        }

        /// <summary>
        /// Plain create: the endpoint builder supplies the save URI, and SaveFeatureCollection does
        /// the upload and logging.
        /// </summary>
        public async Task<ResultBase> Create(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath)
        {
            var uri = _endpoints.GetSaveFeatureCollectionUri(envId, featureTypeId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Same upload as Create, but the URI carries linkParentId so the new records are attached
        /// to that parent.
        /// </summary>
        public async Task<ResultBase> CreateAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, string linkParentId)
        {
            var uri = _endpoints.GetSaveAndLinkFeatureCollectionUri(envId, featureTypeId, linkParentId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Refresh of an existing dataset. The ImportMode value is passed only to the URI builder,
        /// so its effect is decided by the server.
        /// </summary>
        public async Task<ResultBase> RefreshExistingDataset(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode)
        {
            var uri = _endpoints.GetRefreshExistingDatasetFeatureCollectionUri(envId, featureTypeId, mode);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Refresh that matches existing records by the named externalIdField instead of by
        /// internal id.
        /// </summary>
        public async Task<ResultBase> RefreshExistingDatasetByExternalId(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string externalIdField)
        {
            var uri = _endpoints.GetRefreshExistingDatasetByExternalIdFeatureCollectionUri(envId, featureTypeId, mode, externalIdField);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Refresh that also links to parentFeatureTypeId. The upload and log handling are
        /// unchanged.
        /// </summary>
        public async Task<ResultBase> RefreshExistingDatasetAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string parentFeatureTypeId)
        {
            var uri = _endpoints.GetRefreshExistingDatasetAndLinkFeatureCollectionUri(envId, featureTypeId, mode, parentFeatureTypeId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Combines external-id matching with parent linking in one URI. The other parameters
        /// behave as in the simpler refresh variants.
        /// </summary>
        public async Task<ResultBase> RefreshExistingDatasetByExternalIdAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string externalIdField, string parentFeatureTypeId)
        {
            var uri = _endpoints.GetRefreshExistingDatasetByExternalIdAndLinkFeatureCollectionUri(envId, featureTypeId, mode, externalIdField, parentFeatureTypeId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Merge upload. Here the featureType argument is passed to the URI builder in the same
        /// position as featureTypeId elsewhere.
        /// </summary>
        public async Task<ResultBase> Merge(string envId, string featureType, string featureCollectionJsonFile, string importLogFilePath)
        {
            var uri = _endpoints.GetMergeFeatureCollectionUri(envId, featureType);
            return await SaveFeatureCollection(featureCollectionJsonFile,importLogFilePath,uri);
        }

        /// <summary>
        /// Merge that matches records by externalIdField.
        /// </summary>
        public async Task<ResultBase> MergeByExternalId(string envId, string featureType, string featureCollectionJsonFile, string importLogFilePath,string externalIdField)
        {
            var uri = _endpoints.GetMergeByExternalIdFeatureCollectionUri(envId, featureType, externalIdField);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Merge that links the merged records to parentFeatureTypeId.
        /// </summary>
        public async Task<ResultBase> MergeAndLinkToParent(string envId, string featureType, string featureCollectionJsonFile, string importLogFilePath, string parentFeatureTypeId)
        {
            var uri = _endpoints.GetMergeAndLinkFeatureCollectionUri(envId, featureType, parentFeatureTypeId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Merge using both external-id matching and parent linking.
        /// </summary>
        public async Task<ResultBase> MergeByExternalIdAndLinkToParent(string envId, string featureType, string featureCollectionJsonFile, string importLogFilePath, string externalIdField, string parentFeatureTypeId)
        {
            var uri = _endpoints.GetMergeByExternalIdAndLinkFeatureCollectionUri(envId, featureType, externalIdField, parentFeatureTypeId);
            return await SaveFeatureCollection(featureCollectionJsonFile, importLogFilePath, uri);
        }

        /// <summary>
        /// Passing null as linkParentId makes the shared overload choose the plain replicate URI.
        /// </summary>
        public async Task<SaveResult> ReplicateFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType)
        {
            return await ReplicateFeatureCollection(envId, featureType, featureCollectionJsonFile, replicationType, null);
        }

        /// <summary>
        /// Forwards linkParentId so the shared overload switches to the replicate-and-link URI when
        /// it is non-empty.
        /// </summary>
        public async Task<SaveResult> ReplicateAndLinkFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType, string linkParentId)
        {
            return await ReplicateFeatureCollection(envId, featureType, featureCollectionJsonFile, replicationType, linkParentId);
        }

        /// <summary>
        /// Returns Success=false without any request when featureType is null or the file path is
        /// empty. Otherwise it uploads the file and reports the HTTP outcome: Message is the reason
        /// phrase and Success is true for a 2xx status. Unlike SaveFeatureCollection, no response
        /// body is saved.
        /// </summary>
        public async Task<SaveResult> ReplicateFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType, string linkParentId)
        {
            var result = new SaveResult { Success = false };
            if (featureType == null || string.IsNullOrEmpty(featureCollectionJsonFile))
            {
                return result;
            }

            using (var featureCollectionStream = File.Open(featureCollectionJsonFile, FileMode.Open, FileAccess.Read))
            using (var featureCollectionStreamContent = new StreamContent(featureCollectionStream))
            {
                _clientWorker.AddContentType(featureCollectionStreamContent);
                _clientWorker.AddContentDispositionHeader(featureCollectionStreamContent, "featurecollection", "featurecollection.json");
                // The URI uses featureType.Id and the enum member name of replicationType as text.
                // For example, with linkParentId null the plain URI is kept, while a value such as
                // "p1" replaces it with the link URI on the next lines.
                var uri = _endpoints.GetReplicateFeatureCollectionUri(envId, featureType.Id, replicationType.ToString());
                if (!string.IsNullOrEmpty(linkParentId))
                {
                    uri = _endpoints.GetReplicateAndLinkFeatureCollectionUri(envId, featureType.Id, linkParentId, replicationType.ToString());
                }
                var response = _clientWorker.PostAsync(uri, featureCollectionStreamContent, CancellationToken.None);
                try
                {
                    await Task.WhenAll(response);
                    if (response.Status == TaskStatus.RanToCompletion)
                    {
                        // IsSuccessStatusCode covers the whole 200 to 299 range, so any 2xx reply
                        // counts as success, whatever reason phrase comes with it.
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
            }

            return result;
        }
        #endregion

        #region feature type
        /// <summary>
        /// Posts the feature type as indented JSON with relaxed escaping. Returns Success=false
        /// without a request when featureType is null. Message and Success are copied from
        /// RepositoryHelper.GetResult, which reads the response, rather than from the HTTP status
        /// directly.
        /// </summary>
        public async Task<SaveResult> SaveFeatureType(string envId, FeatureType featureType)
        {
            var result = new SaveResult { Success = false };
            if (featureType == null)
            {
                return result;
            }

            JsonSerializerOptions _serializationOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            var featureTypeStringContent = JsonSerializer.Serialize<FeatureType>(featureType, _serializationOptions);
            StringContent strContent = new StringContent(featureTypeStringContent, Encoding.UTF8, "application/json");
            // The part is named "featuretype", which is how the save endpoint picks out the posted
            // JSON.
            _clientWorker.AddContentDispositionHeader(strContent, "featuretype", "featuretype");

            var response = _clientWorker.PostAsync(_endpoints.GetSaveFeatureTypeUri(envId), strContent, CancellationToken.None);
            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    var responseResult = await RepositoryHelper.GetResult(response.Result);
                    result.Message = responseResult.Message;
                    result.Success = responseResult.Success;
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

        /// <summary>
        /// Sends the feature type with PUT to the URI for featureType.Id and reports the reason
        /// phrase and 2xx status. Before sending, it overwrites Modified and ModifiedBy on the
        /// caller's own object, so those changes remain on it even if the request fails.
        /// </summary>
        public async Task<SaveResult> UpdateFeatureType(string envId, FeatureType featureType)
        {
            var result = new SaveResult { Success = false };
            if (featureType == null)
            {
                return result;
            }

            // DateTime.Now is local time. It is serialized with the default options below, unlike
            // SaveFeatureType's relaxed and indented options.
            featureType.Modified = DateTime.Now;
            featureType.ModifiedBy = AuthHelper.GetEditingUsername();
            var featureTypeStringContent = JsonSerializer.Serialize<FeatureType>(featureType);
            StringContent strContent = new StringContent(featureTypeStringContent, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(strContent, "featuretype", "featuretype");

            var response = _clientWorker.PutAsync(_endpoints.GetUpdateFeatureTypeUri(envId,featureType.Id), strContent, CancellationToken.None);
            try
            {
                await Task.WhenAll(response);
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
        #endregion

        #region Save data local (as geojson)
        /// <summary>
        /// Public entry for the export; all work is done by the chunked keyset method below.
        /// </summary>
        public async Task<string> SaveFeatureCollectionAsGeoJsonFile(string envId, string featureTypeId, Expression filter, bool isTransactionHistory)
        {
            return await SaveFeatureCollectionAsGeoJsonFileWithMetaDataInChunksWithPreviousId(envId, featureTypeId, filter, isTransactionHistory);
        }

        /// <summary>
        /// Writes the whole dataset, or its transaction history, to a new temporary GeoJSON file
        /// and returns the file's path. The caller then owns that file. The first request always
        /// uses offset 0. After a page supplies the cursor ids, unfiltered feature requests and all
        /// transaction requests switch to keyset paging, while filtered feature requests keep using
        /// the `fetched` offset. Paging stops at the first short page. For example, 2500 records
        /// come back as 1000, 1000 and 500, and the loop stops after the 500. With exactly 2000
        /// records, a third request returns 0 and stops it.
        /// </summary>
        public async Task<string> SaveFeatureCollectionAsGeoJsonFileWithMetaDataInChunksWithPreviousId(string envId, string featureTypeId, Expression filter, bool isTransactionHistory)
        {
            string filePath = GenerateTempFeatureCollectionPath();
            // A default CancellationToken never signals cancellation, so every page request runs
            // to completion.
            var token = new CancellationToken();
            int fetched = 0;
            // pageSize is both the request limit and the threshold that detects the last page, so
            // changing it changes both.
            int pageSize = 1000;
            int totalRecords = 0;
            string previousId = null;
            string previousTransId = null;

            using (TextWriter writer = new StreamWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write)))
            {
                var jsonWriter = new JsonTextWriter(writer);
                writeFeatureCollectionHeader(jsonWriter);
                // Besides the short-page exit, this cap on the offset counter also ends the loop.
                while (fetched < 1000000000)
                {
                    Task<Stream> dataStreamResult;
                    if (isTransactionHistory)
                    {
                        // Transaction keyset paging needs both ids from the previous page. On the
                        // first pass both are null, so the offset variant is used.
                        if (previousId != null && previousTransId!=null) 
                        {
                            dataStreamResult = filter == null ? GetFeatureTransactionsAsStreamWithPreviousId(envId, featureTypeId, previousId, previousTransId,pageSize, token) : GetFeatureTransactionsAsStreamWithFilterAndPrevousId(envId, featureTypeId, previousId, previousTransId, pageSize, filter, token);
                        }
                        else
                        {
                            dataStreamResult = filter == null ? GetFeatureTransactionsAsStream(envId, featureTypeId, fetched, pageSize, token) : GetFeatureTransactionsAsStreamWithFilter(envId, featureTypeId, fetched, pageSize, filter, token);
                        }
                        
                    }
                    else
                    {
                        // For features, only previousId is needed. Once it is set, a request with
                        // a filter still goes through the offset-based filtered query, using
                        // `fetched`.
                        if (previousId != null)
                        {
                            dataStreamResult = filter == null ? GetFeaturesAsStreamWithPreviousId(envId, featureTypeId, previousId, pageSize, token) : GetFeaturesAsStreamWithFilter(envId, featureTypeId, fetched, pageSize, filter, token);
                        }
                        else
                        {
                            dataStreamResult = filter == null ? GetFeaturesAsStream(envId, featureTypeId, fetched, pageSize, token) : GetFeaturesAsStreamWithFilter(envId, featureTypeId, fetched, pageSize, filter, token);
                        }
                       
                    }

                    try
                    {
                        // Awaiting here makes a failed page request throw out of the loop. The
                        // partly written temporary file is then left behind.
                        await Task.WhenAll(dataStreamResult);
                        var stream = dataStreamResult.Result;
                        if (!token.IsCancellationRequested)
                        {
                            bool exitRead = false;
                            var exitSemaphore = new object();
                            // While the page is being read, a cancellation would log to the
                            // console and set exitRead under the lock. The registration is
                            // disposed once the page has been written.
                            CancellationTokenRegistration ctr = token.Register(() =>
                            {
                                Console.WriteLine("Cancellation occures during read of http stream");
                                lock (exitSemaphore)
                                {
                                    exitRead = true;
                                }
                            });


                            // Appends this page's features to the open features array and replaces
                            // both cursors with the last ids seen on this page. An empty page
                            // resets them to null, but that page is also short, so the loop ends
                            // before they are used.
                            int itemsWritten = writeFeaturesFromPayloadStreamReturnLastId(stream, jsonWriter,out previousId, out previousTransId);
                            totalRecords += itemsWritten;
                            // Moves this page's text from the StreamWriter buffer to the file, so
                            // memory holds at most about one page of output at a time.
                            writer.Flush();
                            ctr.Dispose();

                            if (itemsWritten < pageSize)
                            {
                                break;
                            }
                            // The offset only advances by whole pages, which matches the
                            // offset-based requests that use it.
                            fetched += pageSize;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // Closes the features array and the root object opened by the header. Disposing
                // the writer at the end of the using block then flushes the remaining text.
                writeFeatureCollectionEnd(jsonWriter);
            }
            return filePath;
        }

        /// <summary>
        /// Parses one response body with a streaming reader. It skips tokens until the top-level
        /// "payload" property, so a nested "payload" has a longer path and does not match. It
        /// expects that property to hold an array of record objects. Each record's "feature" object
        /// gets its metadata copied into "properties" with an underscore prefix, and is then
        /// written to jsonWriter. The count written is returned, or 0 when there is no payload.
        /// Disposing the StreamReader also disposes the response stream.
        /// </summary>
        private int writeFeaturesFromPayloadStreamReturnLastId(Stream stream, JsonTextWriter jsonWriter, out string previousId, out string previousTransId)
        {
            int itemsWritten = 0;
            previousId = null;
            previousTransId = null;
            using (var reader = new StreamReader(stream))
            {
                var jsonReader = new JsonTextReader(reader);
                // Raises the nesting limit so that deeply nested geometry coordinate arrays can be
                // loaded without a reader exception.
                jsonReader.MaxDepth = 10000;
                var pathPayload = "payload";
                var readOk = jsonReader.Read();
                while (readOk && !jsonReader.Path.Equals(pathPayload))
                { 
                    readOk = jsonReader.Read(); 
                }
                if (readOk)
                {
                    // The two reads step from the "payload" property name to the array start, then
                    // to the first record's StartObject. An empty array leaves the reader on
                    // EndArray, and no record is processed.
                    jsonReader.Read();
                    jsonReader.Read();
                    while (jsonReader.TokenType == JsonToken.StartObject)
                    {

                        // JObject.Load consumes one whole record and leaves the reader on that
                        // record's EndObject. The Read at the bottom of the loop then moves on to
                        // the next record or to the array end.
                        JObject jobj = JObject.Load(jsonReader);
                        var feature = new JObject();
                        var properties = new JObject();
                        // When "feature" is missing or is not an object, an empty feature is used.
                        // The output for that record then contains only a properties object
                        // holding metadata.
                        if (jobj.GetValue("feature") != null && jobj.GetValue("feature") is JObject)
                        {
                            feature = jobj.GetValue("feature") as JObject;
                        }
                        // An empty properties object is attached when it is missing, so the
                        // metadata additions below always have a target object.
                        if (feature.GetValue("properties") != null)
                        {
                            properties = feature.GetValue("properties") as JObject;
                        }
                        else
                        {
                            feature.Add(new JProperty("properties", properties));
                        }

                        var created = jobj.GetValue("created") as JValue;
                        string strCreated = null;
                        if (created != null && created.Value is DateTime)
                        {
                            // Newtonsoft's reader turns ISO date strings into DateTime by default,
                            // which is what this type test relies on. The K specifier appends Z
                            // for a UTC value, an offset such as +02:00 for a local value, and
                            // nothing for an unspecified kind. Values that are not dates give
                            // null.
                            strCreated = ((DateTime)created.Value).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");
                        }
                        var createBy = jobj.GetValue("created_by") as JValue;
                        var modified = jobj.GetValue("modified") as JValue;
                        string strModified = null;
                        if (modified != null && modified.Value is DateTime)
                        {
                            strModified = ((DateTime)modified.Value).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");
                        }
                        var modifyBy = jobj.GetValue("modified_by") as JValue;
                        var syncDate = jobj.GetValue("sync_date") as JValue;
                        string strSyncDate = null;
                        if (syncDate != null && syncDate.Value is DateTime)
                        {
                            strSyncDate = ((DateTime)syncDate.Value).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");
                        }

                        #region majPreviousId
                        // The id comes from properties._id if present, otherwise from the record's
                        // feature_id, which is then also stored as _id. Since every record
                        // overwrites previousId, it ends as the last record's id, which becomes
                        // the next page's keyset cursor. A non-string _id yields null through `as
                        // string`.
                        if (properties.GetValue("_id") != null)
                        {
                            previousId = (properties.GetValue("_id") as JValue).Value as string;
                        }
                        else if (jobj.GetValue("feature_id") != null)
                        {
                            previousId = (jobj.GetValue("feature_id") as JValue).Value as string;
                            properties.Add(new JProperty("_id", previousId));
                        }
                        #endregion majPreviousId

                        #region remove polluting data
                        // Existing metadata keys are removed first because JObject.Add throws on a
                        // duplicate property name. The record-level values added below then
                        // replace whatever the feature carried.
                        if (properties.GetValue("_created") != null)
                        {
                            properties.Remove("_created");
                        }
                        if (properties.GetValue("_created_by") != null)
                        {
                            properties.Remove("_created_by");
                        }
                        if (properties.GetValue("_modified") != null)
                        {
                            properties.Remove("_modified");
                        }
                        if (properties.GetValue("_modified_by") != null)
                        {
                            properties.Remove("_modified_by");
                        }
                        if (properties.GetValue("_sync_date") != null)
                        {
                            properties.Remove("_sync_date");
                        }
                        #endregion remove polluting data

                        #region set info
                        ((feature.GetValue("properties") as JObject)).Add(new JProperty("_created", strCreated));
                        ((feature.GetValue("properties") as JObject)).Add(new JProperty("_created_by", createBy != null ? createBy.Value : null));
                        ((feature.GetValue("properties") as JObject)).Add(new JProperty("_modified", strModified));
                        ((feature.GetValue("properties") as JObject)).Add(new JProperty("_modified_by", modifyBy != null ? modifyBy.Value : null));
                        ((feature.GetValue("properties") as JObject)).Add(new JProperty("_sync_date", strSyncDate));
                        // The optional fields below are added only when the record has the key. A
                        // key present with a JSON null value is written as a null property, while
                        // a missing key adds nothing.
                        JToken parentId = null;
                        if (jobj.TryGetValue("parent_id", out parentId))
                        {
                            if (properties.GetValue("_parent_id") != null)
                            {
                                properties.Remove("_parent_id");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_parent_id", parentId != null ? ((JValue)parentId).Value : null));
                        }
                        JToken parentTable = null;
                        if(jobj.TryGetValue("parent_table", out parentTable))
                        {
                            if (properties.GetValue("_parent_table") != null)
                            {
                                properties.Remove("_parent_table");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_parent_table", parentTable != null ? ((JValue)parentTable).Value : null));
                        }
                        JToken transId = null;
                        if(jobj.TryGetValue("trans_id", out transId))
                        {
                            if (properties.GetValue("_trans_id") != null)
                            {
                                properties.Remove("_trans_id");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_trans_id", transId != null ? ((JValue)transId).Value : null));

                            // The transaction id is read back from the property just added and
                            // converted to text, so a numeric id also becomes a usable cursor
                            // string. It ends as the last record's transaction id.
                            previousTransId = Convert.ToString(((JValue)properties.GetValue("_trans_id")).Value);
                        }
                        JToken Changed = null;
                        if (jobj.TryGetValue("changed", out Changed))
                        {
                            string strChanged = null;
                            // "changed" is formatted like the other timestamps. A missing,
                            // non-value or non-date entry is written as null.
                            if(Changed != null && Changed is JValue && ((JValue)Changed).Value is DateTime)
                            {
                                strChanged = ((DateTime)((JValue)Changed).Value).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");
                            }
                            if (properties.GetValue("_changed") != null)
                            {
                                properties.Remove("_changed");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_changed", strChanged));
                        }
                        JToken ChangedBy = null;
                        if (jobj.TryGetValue("changed_by", out ChangedBy))
                        {
                            if (properties.GetValue("_changed_by") != null)
                            {
                                properties.Remove("_changed_by");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_changed_by", ChangedBy != null ? ((JValue)ChangedBy).Value : null));
                        }
                        JToken ChangeType = null;
                        if (jobj.TryGetValue("change_type", out ChangeType))
                        {
                            if (properties.GetValue("_change_type") != null)
                            {
                                properties.Remove("_change_type");
                            }
                            ((feature.GetValue("properties") as JObject)).Add(new JProperty("_change_type", ChangeType != null ? ((JValue)ChangeType).Value : null));
                        }
                        #endregion set info

                        // Only the reshaped feature is written. Record-level fields that were not
                        // copied into properties are dropped from the output.
                        feature.WriteTo(jsonWriter);
                        itemsWritten++;
                        // Steps past the EndObject left by JObject.Load onto the next StartObject,
                        // or onto EndArray, which ends the loop.
                        jsonReader.Read();
                    }
                }
            }
            return itemsWritten;
        }

        /// <summary>
        /// Must be called only after writeFeatureCollectionHeader, since it closes the features
        /// array and then the root object.
        /// </summary>
        private void writeFeatureCollectionEnd(JsonTextWriter jsonWriter)
        {
            jsonWriter.WriteEndArray();
            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Opens the root object, sets type FeatureCollection, and writes a named crs of OGC CRS84,
        /// the longitude and latitude order of WGS84. It then opens the "features" array and leaves
        /// it open for the paging loop.
        /// </summary>
        private void writeFeatureCollectionHeader(JsonTextWriter jsonWriter )
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("FeatureCollection");
            jsonWriter.WritePropertyName("crs");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("name");
            jsonWriter.WritePropertyName("properties");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("name");
            jsonWriter.WriteValue("urn:ogc:def:crs:OGC:1.3:CRS84");
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();
            jsonWriter.WritePropertyName("features");
            jsonWriter.WriteStartArray();
        }
        #endregion Save data local (as geojson)
        #region Dataset definition
        /// <summary>
        /// Posts the definition as indented JSON with relaxed escaping and returns
        /// RepositoryHelper.GetResult's verdict directly. Returns Success=false without a request
        /// when datasetDefinition is null.
        /// </summary>
        public async Task<ResultBase> SaveDatasetDefinition(string envId, DatasetDefinitionWrapper datasetDefinition)
        {
            var result = new ResultBase { Success = false };
            if (datasetDefinition == null)
            {
                return result;
            }

            JsonSerializerOptions _serializationOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            var featureTypeStringContent = JsonSerializer.Serialize<DatasetDefinitionWrapper>(datasetDefinition, _serializationOptions);
            StringContent strContent = new StringContent(featureTypeStringContent, Encoding.UTF8, "application/json");
            _clientWorker.AddContentDispositionHeader(strContent, "datasetdefinition", "datasetdefinition");

            var response = _clientWorker.PostAsync( _endpoints.GetImportDatasetDefinitionUri(envId), strContent, CancellationToken.None);
            try
            {
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    return await RepositoryHelper.GetResult(response.Result);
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

        /// <summary>
        /// Returns null without a request when either id is empty, and also when the envelope is
        /// null or its status is not OK. An OK reply whose wrapper, FeatureType or inner
        /// FeatureType is null throws with the feature type id in the message, so a non-null result
        /// always has its nested feature type set.
        /// </summary>
        public async Task<DatasetDefinitionWrapper> GetDatasetDefinition(string envId, string featureTypeId)
        {
            if (string.IsNullOrEmpty(envId) || string.IsNullOrEmpty(featureTypeId))
            {
                return null;
            }
            var getDefinitionTask = _clientWorker.GetAsync(_endpoints.GetDatasetDefinitionUri(envId, featureTypeId), CancellationToken.None);
            try
            {
                await Task.WhenAll(getDefinitionTask);
                if (getDefinitionTask.Status == TaskStatus.RanToCompletion)
                {
                    var payloadResponseTemp = JsonSerializer.Deserialize<PayloadResponse>(getDefinitionTask.Result);
                    if (payloadResponseTemp != null && payloadResponseTemp.Status == System.Net.HttpStatusCode.OK)
                    {
                        // The payload is parsed a second time from text, as in GetFeatureCount,
                        // this time into the definition wrapper.
                        var wrapper = JsonSerializer.Deserialize<DatasetDefinitionWrapper>(payloadResponseTemp.Payload.ToString());
                        if (wrapper == null || wrapper.FeatureType == null || wrapper.FeatureType.FeatureType == null)
                        {
                            throw new Exception(string.Format("Error getting dataset definition id:{0}", featureTypeId));
                        }
                        return wrapper;
                    }
                }
                else if (getDefinitionTask.Status == TaskStatus.Faulted)
                {
                    throw getDefinitionTask.Exception;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return null;
        }
        #endregion
        #endregion

        /// <summary>
        /// Creates the temporary folder when it is missing, including any missing parent folders.
        /// The name ends in a new GUID, so each export gets its own file, named
        /// feature-collection_&lt;guid&gt;.json.
        /// </summary>
        private static string GenerateTempFeatureCollectionPath()
        {
            string tempFolder = PathHelper.TemporaryFolder;
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            return Path.Combine(tempFolder, string.Format("feature-collection_{0}.json", Guid.NewGuid().ToString()));
        }
    }
}
