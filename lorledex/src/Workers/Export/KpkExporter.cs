/*
 * Builds a KPK package from either the datasets or the projects named in KpkSettings and saves it
 * through IKpkFileWorker. Run stores the environment, fixes the export options, resolves the
 * configured items through IExportWorker and then calls ExportKpkFile. That order matters because
 * the processing steps read EnvironmentId, ExportDetails and CatalogueItems, which Run sets. The
 * type of the first catalogue item picks the dataset or project path, and each path gathers
 * definitions, feature collection JSON files and photo, document and signature files and folders
 * into one KpkFileExportSettings placed last in a result list. Any failed result in that list
 * stops the save and is logged instead, and the temporary export folder is deleted at the end.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export
{
    public class KpkExporter : IExporter
    {
        /// <summary>
        /// The KPK file type, passed to the path helper and to each export worker call.
        /// </summary>
        const ImportExportFileType _fileType = ImportExportFileType.Kpk;
        /// <summary>
        /// Backing field for CatalogueItems; it may hold null, which the getter replaces with a new
        /// empty list on the next read.
        /// </summary>
        private List<ICatalogueItem>? _catalogueItems;
        private readonly ILogger<KpkExporter> _logger;
        private readonly IKpkFileWorker _kpkFileWorker;
        private readonly IFeatureCollectionDataService _featureCollectionDataService;
        private readonly IProfileDataService _profileDataService;
        private readonly IProjectDataService _projectDataService;
        private readonly IListDataService _listDataService;
        private readonly IExportWorker _exportWorker;
        private readonly IGeoJSONFileImportService _geoJSONFileImportDomainService;
        /// <summary>
        /// Configured KPK selection: Datasets, Projects and IncludeData are read here, and a
        /// non-empty Datasets list wins over Projects.
        /// </summary>
        private readonly KpkSettings _options;
        private readonly LorledexSettings _settings;
        /// <summary>
        /// Set by Run; until then EnvironmentId is null and the worker calls that pass it receive
        /// null.
        /// </summary>
        private LorledexEnvironment? _environment;
        public ImportExportFileType FileType => _fileType;
        /// <summary>
        /// Rebuilt on every Run; ExportKpkFile also stores the temporary folder in it, which the
        /// project path then reads to place dataset subfolders.
        /// </summary>
        public ExportOptions ExportDetails { get; set; }
        public bool IncludeData => _options.IncludeData;
        public string? EnvironmentId => _environment?.Id;
        /// <summary>
        /// Lazy getter: assigning null, as Run does when no datasets or projects are configured,
        /// still yields an empty list on the next read, never null.
        /// </summary>
        public List<ICatalogueItem> CatalogueItems { get => _catalogueItems ?? (_catalogueItems = new List<ICatalogueItem>()); set => _catalogueItems = value; }
        public KpkExporter(ILogger<KpkExporter> logger,
                            IKpkFileWorker kpkFileWorker,
                            IFeatureCollectionDataService featureCollectionDataService,
                            IProfileDataService profileDataService,
                            IProjectDataService projectDataService,
                            IListDataService listDataService,
                            IExportWorker exportWorker,
                            IGeoJSONFileImportService geoJSONFileImportDomainService,
                            IOptions<KpkSettings> options,
                            IOptions<LorledexSettings> settings)
        {
            _logger = logger;
            _kpkFileWorker = kpkFileWorker;
            _featureCollectionDataService = featureCollectionDataService;
            _profileDataService = profileDataService;
            _projectDataService = projectDataService;
            _listDataService = listDataService;
            _exportWorker = exportWorker;
            _geoJSONFileImportDomainService = geoJSONFileImportDomainService;
            // IOptions values are captured once here, so this instance keeps the settings it was
            // constructed with.
            _options = options.Value;
            _settings = settings.Value;
        }

        /// <summary>
        /// Entry point; the environment and ExportDetails must be set before items are looked up
        /// and exported, because both later steps read them. Photos, documents and signatures are
        /// saved, photo footers are kept and lists are not exported.
        /// </summary>
        public async Task Run(LorledexEnvironment env)
        {
            _environment = env;
            ExportDetails = new ExportOptions();
            ExportDetails.SavePhotos = true;
            ExportDetails.SaveDocuments = true;
            ExportDetails.SaveSignatures = true;
            ExportDetails.ExcludePhotoFooter = false;
            ExportDetails.ExportListOption = ExportListAliasEnum.ExportNone;

            // A null from the lookup becomes an empty list through the CatalogueItems getter,
            // which makes ExportKpkFile return early.
            CatalogueItems = await GetCatalogeItemsForKpkExport();
            await ExportKpkFile();
        }

        /// <summary>
        /// Chooses the configured selection: a non-empty Datasets list is used and Projects is then
        /// ignored; with only Projects set, projects are fetched; with neither, null is returned.
        /// Ids or aliases are resolved by IExportWorker against the current environment.
        /// </summary>
        private async Task<List<ICatalogueItem>?> GetCatalogeItemsForKpkExport()
        {
            if (_options.Datasets != null && _options.Datasets.Count() > 0)
            {
                return await _exportWorker.GetDatasetsByIdOrAlias(_environment!, _options.Datasets);
            }
            else if (_options.Projects != null && _options.Projects.Count() > 0)
            {
                return await _exportWorker.GetProjectsByIdOrAlias(_environment!, _options.Projects);
            }
            return null;
        }

        private async Task ExportKpkFile()
        {
            // The target path comes from the File setting and is prepared before the empty check,
            // so this call runs even when nothing is exported.
            var fullPath = PathHelper.InitExportFile(fileType: _fileType, _settings.File);

            if (CatalogueItems == null || CatalogueItems.Count == 0)
            {
                return;
            }

            // Temporary working folder for attachment and feature collection files; the project
            // path creates per-dataset subfolders under it, and it is deleted at the end of this
            // method.
            ExportDetails.ExportTempFolder = await PathHelper.InitExportFolderAsync();
            List<Result> results = new List<Result>();
            bool isDatasets = false;
            // Only the first item's type decides the path, and both processors also test only
            // items[0]. If it is neither KDataset nor KProject, results stays empty and the 'Empty
            // definitions' branch logs.
            if (CatalogueItems[0] is KDataset)
            {
                isDatasets = true;
                // ToList hands the processor a new list, so it works on a snapshot of
                // CatalogueItems.
                results = await ProcessDatasetDefinitions(CatalogueItems.ToList(), IncludeData);
            }
            else if (CatalogueItems[0] is KProject)
            {
                results = await ProcessProjectDefinitions(CatalogueItems.ToList(), IncludeData);
            }

            // Both processors append the package settings as the last result, after any failures,
            // so the last success is the settings object. Failures are checked first: a single
            // failed dataset, project or layer prevents the file from being written at all.
            var errorResults = results.Where(item => !item.Success);
            var successResult = results.LastOrDefault(item => item.Success);
            if (errorResults.Count() > 0)
            {
                // Each failure message is followed by a blank line so separate errors stay
                // distinct within one log entry.
                var sb = new System.Text.StringBuilder();
                foreach (var err in errorResults)
                {
                    sb.AppendLine(err.Message);
                    sb.AppendLine();
                }
                var msg = sb.ToString();
                if (!string.IsNullOrEmpty(msg))
                {
                    _logger.LogError(msg);
                }
            }
            else if (successResult is not null && successResult.ReturnedValue is KpkFileExportSettings)
            {
                // Reached only when no result failed and the last success carries
                // KpkFileExportSettings. Exceptions from saving are logged rather than rethrown,
                // so the temporary folder cleanup below still runs.
                try
                {
                    var settings = (KpkFileExportSettings)successResult.ReturnedValue;
                    _logger.LogInformation("Saving KPK file");
                    await _kpkFileWorker.Save(fullPath, settings);
                    // string.Join uses each catalogue item's ToString to name the items in this
                    // message.
                    _logger.LogInformation($"Successfully saved {(isDatasets ? "datasets" : "projects")} ({string.Join(", ", CatalogueItems)}) to {fullPath}");

                    // Attachment problems collected during processing are reported after a
                    // successful save as information, not errors; they do not stop the package
                    // from being written.
                    var warnings = new System.Text.StringBuilder();
                    foreach (var photoResult in settings.PhotoResults.Where(item => !item.Success))
                    {
                        warnings.AppendLine(photoResult.Message);
                        warnings.AppendLine();
                    }
                    foreach (var docResult in settings.DocumentResults.Where(item => !item.Success))
                    {
                        warnings.AppendLine(docResult.Message);
                        warnings.AppendLine();
                    }
                    foreach (var sigResult in settings.SignatureResults.Where(item => !item.Success))
                    {
                        warnings.AppendLine(sigResult.Message);
                        warnings.AppendLine();
                    }

                    var warningMessage = warnings.ToString();
                    if (!string.IsNullOrEmpty(warningMessage))
                    {
                        _logger.LogInformation(warningMessage);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message);
                }
            }
            else
            {
                // Reached when nothing failed but no settings result exists, which happens when
                // the first item is neither a dataset nor a project.
                _logger.LogError("Empty definitions");
            }


            // Recursive delete of the temporary folder and everything under it, guarded by an
            // existence check.
            if (Directory.Exists(ExportDetails.ExportTempFolder))
            {
                Directory.Delete(ExportDetails.ExportTempFolder!, true);
            }
        }

        /// <summary>
        /// Exports every dataset through IExportWorker.ExportDataset and merges the pieces into one
        /// KpkFileExportSettings. Failed exports go into the result list unchanged, and successful
        /// ones contribute their definition whether or not they have data. exportFeatureCollections
        /// carries IncludeData and is passed to the worker as exportFeatureCollection.
        /// </summary>
        private async Task<List<Result>> ProcessDatasetDefinitions(List<ICatalogueItem>? items, bool exportFeatureCollections)
        {
            var results = new List<Result>();
            // Empty input, or a first item that is not a KDataset, returns an empty list with no
            // settings result.
            if (items == null || items.Count == 0 || items[0] is not KDataset)
            {
                return results;
            }
            // Parallel accumulators: for each attachment kind a JSON file and its folder are added
            // together, so index i of the file list matches index i of the folder list.
            var settings = new KpkFileExportSettings();
            var featureCollectionJsonFiles = new List<string>();
            var photoJsonFiles = new List<string>();
            var photoFolders = new List<string>();
            var photoResults = new List<AttachmentResult>();
            var docJsonFiles = new List<string>();
            var docFolders = new List<string>();
            var docResults = new List<AttachmentResult>();
            var sigJsonFiles = new List<string>();
            var sigFolders = new List<string>();
            var sigResults = new List<AttachmentResult>();

            var datasetDefs = new List<DatasetDefinitionWrapper>();

            foreach (var dataset in items)
            {
                // No file path is given here; the JSON file location is read back from the
                // returned DatasetExportSettings.
                var exportResult = await _exportWorker.ExportDataset(fileType: FileType, filePath: null, envId: EnvironmentId, item: dataset, exportDetails: ExportDetails, exportFeatureCollection: exportFeatureCollections, lorledexSettings: _settings);
                if (exportResult.Success)
                {
                    var datasetExportResult = exportResult.ReturnedValue as DatasetExportSettings;
                    // A dataset without data still adds its definition below but contributes no
                    // feature collection or attachment files.
                    if (datasetExportResult!.HasData)
                    {
                        featureCollectionJsonFiles.Add(datasetExportResult.FeatureCollectionJsonFile!);
                        var featureCollectionResult = datasetExportResult.ExportResult;
                        // With the options set in Run this always runs, converting each attachment
                        // field's working file to GeoJSON before the files are listed. A missing
                        // matching field throws out of this method.
                        if (ExportDetails.SavePhotos
                            || ExportDetails.SaveDocuments
                            || ExportDetails.SaveSignatures)
                        {
                            await SaveTransformResults(featureCollectionResult, featureCollectionResult.ArrayPropertyResults);
                        }
                        if (featureCollectionResult.PhotoExports != null
                            && featureCollectionResult.PhotoResult != null)
                        {

                            // A failed attachment result is kept for the warning log, but the
                            // files it did produce are still listed; documents and signatures
                            // below follow the same pattern.
                            if (!featureCollectionResult.PhotoResult.Success)
                            {
                                photoResults.Add(featureCollectionResult.PhotoResult!);
                            }
                            foreach (var photoResult in featureCollectionResult.PhotoExports)
                            {
                                photoJsonFiles.Add(photoResult.FileName);
                                photoFolders.Add(photoResult.AttachmentsFolder!);
                            }
                        }

                        if (featureCollectionResult.DocumentExports != null
                            && featureCollectionResult.DocumentResult != null)
                        {

                            if (!featureCollectionResult.DocumentResult.Success)
                            {
                                docResults.Add(featureCollectionResult.DocumentResult!);
                            }
                            foreach (var documentResult in featureCollectionResult.DocumentExports)
                            {
                                docJsonFiles.Add(documentResult.FileName);
                                docFolders.Add(documentResult.AttachmentsFolder!);
                            }
                        }

                        if (featureCollectionResult.SignatureExports != null
                            && featureCollectionResult.SignatureResult != null)
                        {
                            if (!featureCollectionResult.SignatureResult.Success)
                            {
                                sigResults.Add(featureCollectionResult.SignatureResult!);
                            }
                            foreach (var signatureResult in featureCollectionResult.SignatureExports)
                            {
                                sigJsonFiles.Add(signatureResult.FileName);
                                sigFolders.Add(signatureResult.AttachmentsFolder!);
                            }
                        }
                    }

                    // The definition is added for every successful export, with or without data.
                    datasetDefs.Add(datasetExportResult.Definition);
                }
                else
                {
                    // The failed result goes into the list, and its presence later blocks the save
                    // in ExportKpkFile.
                    results.Add(exportResult);
                }
            }

            // The settings object is appended last even if every dataset failed or none had data;
            // ExportKpkFile relies on it being the last successful result.
            settings.Definitions = new KpkFileDefinitions(datasetDefs);
            settings.FeatureCollectionJsonFiles = featureCollectionJsonFiles;
            settings.PhotoJsonFiles = photoJsonFiles;
            settings.PhotoFolders = photoFolders;
            settings.PhotoResults = photoResults;
            settings.DocumentJsonFiles = docJsonFiles;
            settings.DocumentFolders = docFolders;
            settings.DocumentResults = docResults;
            settings.SignaturesJsonFiles = sigJsonFiles;
            settings.SignaturesFolders = sigFolders;
            settings.SignatureResults = sigResults;
            results.Add(new Result(settings));
            return results;
        }

        /// <summary>
        /// Builds the package for projects by fetching each project's definition; when
        /// exportFeatureCollections is true, it also exports the data behind each layer into a
        /// subfolder of the temporary folder. A layer shared by several projects is exported once.
        /// Failing to get a definition, count records or export a layer each adds a failed result,
        /// and the layer failures carry a message naming the layer alias.
        /// </summary>
        private async Task<List<Result>> ProcessProjectDefinitions(List<ICatalogueItem>? items, bool exportFeatureCollections)
        {
            var results = new List<Result>();
            if (items == null || items.Count == 0 || items[0] is not KProject)
            {
                return results;
            }
            var settings = new KpkFileExportSettings();

            var featureCollectionJsonFiles = new List<string>();
            var projectDefs = new List<ProjectDefinitionWrapper>();
            var photoJsonFiles = new List<string>();
            var photoFolders = new List<string>();
            var photoResults = new List<AttachmentResult>();
            var docJsonFiles = new List<string>();
            var docFolders = new List<string>();
            var docResults = new List<AttachmentResult>();
            var sigJsonFiles = new List<string>();
            var sigFolders = new List<string>();
            var sigResults = new List<AttachmentResult>();
            // Ids of layers already handled across all projects in this call, used so a shared
            // layer is exported once.
            var exportedFeatureCollectionIds = new List<string>();
            foreach (var item in items)
            {
                var projectDefResult = await GetProjectDefinition(item.Id);
                if (projectDefResult.Success
                    && projectDefResult.ReturnedValue is ProjectDefinitionWrapper)
                {
                    projectDefs.Add((ProjectDefinitionWrapper)projectDefResult.ReturnedValue);
                    // Without IncludeData only the project definitions go into the package.
                    if (exportFeatureCollections)
                    {
                        var project = item as KProject;
                        var layers = project!.LayerItems;
                        foreach (var layerItem in layers)
                        {
                            // For a query layer the data is read from its parent feature type, but
                            // the layer's own id names the folder and the JSON file. Example: a
                            // query layer 'q1' with parent 'ft1' is exported from 'ft1' into
                            // <temp>/q1 and recorded as <working folder>/q1.json.
                            var featureTypeId = layerItem.Id;
                            var dataSetId = featureTypeId;
                            if (layerItem is KQuery)
                            {
                                featureTypeId = (layerItem as KQuery)!.ParentFeatureTypeId;
                            }
                            // The id is marked as handled before the record count call, so a layer
                            // that fails here is not retried when a later project contains it.
                            if (!exportedFeatureCollectionIds.Contains(dataSetId))
                            {
                                exportedFeatureCollectionIds.Add(dataSetId);

                                // Only the success of this call is checked; the count itself is
                                // not read.
                                var layerHasDataResult = await _exportWorker.GetRecordCount(envId: EnvironmentId!, featureTypeId: dataSetId);
                                if (layerHasDataResult.Success)
                                {
                                    // One subfolder per dataset id under the temporary folder,
                                    // created if absent.
                                    var folderPath = Path.Combine(ExportDetails.ExportTempFolder!, dataSetId!);
                                    if (!Directory.Exists(folderPath))
                                    {
                                        Directory.CreateDirectory(folderPath);
                                    }
                                    if (!featureCollectionJsonFiles.Contains(folderPath))
                                    {
                                        var exportFeatureCollectionResult = await _exportWorker.ExportFeatureCollection(fileType: FileType, envId: EnvironmentId!, featureTypeId: featureTypeId, dataSetId: dataSetId, filePath: folderPath, exportDetails: ExportDetails, lorledexSettings: _settings);
                                        if (exportFeatureCollectionResult.Success)
                                        {
                                            var exportWorkerResult = exportFeatureCollectionResult.ReturnedValue as ExportResult;
                                            // The recorded path is built from the worker's
                                            // WorkingFolder, not from folderPath, as
                                            // '<dataSetId>.json'.
                                            folderPath = Path.Combine(exportWorkerResult!.WorkingFolder!, dataSetId + ".json");
                                            featureCollectionJsonFiles.Add(folderPath);
                                            // Attachment failures are kept for the warning log
                                            // while any files produced are still listed; documents
                                            // and signatures follow the same pattern.
                                            if (exportWorkerResult?.PhotoResult is not null && exportWorkerResult!.PhotoResult?.Success == false)
                                            {
                                                photoResults.Add(exportWorkerResult!.PhotoResult!);
                                            }
                                            if (exportWorkerResult!.PhotoExports is not null)
                                            {
                                                foreach (var photoResult in exportWorkerResult.PhotoExports!)
                                                {
                                                    photoJsonFiles.Add(photoResult.FileName);
                                                    photoFolders.Add(photoResult.AttachmentsFolder!);
                                                }
                                            }

                                            if (exportWorkerResult!.DocumentResult is not null && exportWorkerResult!.DocumentResult?.Success == false)
                                            {
                                                docResults.Add(exportWorkerResult!.DocumentResult!);
                                            }
                                            if (exportWorkerResult!.DocumentExports is not null)
                                            {
                                                foreach (var documentResult in exportWorkerResult.DocumentExports!)
                                                {
                                                    docJsonFiles.Add(documentResult.FileName);
                                                    docFolders.Add(documentResult.AttachmentsFolder!);
                                                }
                                            }

                                            if (exportWorkerResult!.SignatureResult is not null && exportWorkerResult!.SignatureResult?.Success == false)
                                            {
                                                sigResults.Add(exportWorkerResult!.SignatureResult!);
                                            }
                                            if (exportWorkerResult!.SignatureExports is not null)
                                            {
                                                foreach (var signatureResult in exportWorkerResult.SignatureExports!)
                                                {
                                                    sigJsonFiles.Add(signatureResult.FileName);
                                                    sigFolders.Add(signatureResult.AttachmentsFolder!);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The message is rewritten to name the layer alias
                                            // ahead of the worker's own message, separated by a
                                            // newline.
                                            exportFeatureCollectionResult.Message = $"Failed to export data for '{layerItem.Alias}'{Environment.NewLine}{exportFeatureCollectionResult.Message}";
                                            results.Add(exportFeatureCollectionResult);
                                        }
                                    }
                                }
                                else
                                {
                                    layerHasDataResult.Message = $"Failed to get record count for '{layerItem.Alias}'{Environment.NewLine}{layerHasDataResult.Message}";
                                    results.Add(layerHasDataResult);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A project whose definition could not be fetched is skipped entirely,
                    // including its layers.
                    results.Add(projectDefResult);
                }
            }

            // As in the dataset path, the settings object is appended last, even when every
            // project failed.
            settings.Definitions = new KpkFileDefinitions(projectDefs);
            settings.FeatureCollectionJsonFiles = featureCollectionJsonFiles;
            settings.PhotoJsonFiles = photoJsonFiles;
            settings.PhotoFolders = photoFolders;
            settings.PhotoResults = photoResults;
            settings.DocumentJsonFiles = docJsonFiles;
            settings.DocumentFolders = docFolders;
            settings.DocumentResults = docResults;
            settings.SignaturesJsonFiles = sigJsonFiles;
            settings.SignaturesFolders = sigFolders;
            settings.SignatureResults = sigResults;
            results.Add(new Result(settings));
            return results;
        }

        /// <summary>
        /// Wraps IProjectDataService.GetProjectDefinition in a Result: the definition on success,
        /// or a message when the id is empty or an error occurs. A faulted call rethrows when
        /// awaited and is caught below, which yields errorTitle followed by the exception message.
        /// </summary>
        private async Task<Result> GetProjectDefinition(string projectId)
        {
            if (string.IsNullOrEmpty(projectId))
            {
                return new Result("Project ID is empty");
            }

            string errorTitle = "An error occurred while getting the project definition";
            // The call starts outside the try block, so only failures surfaced through the
            // returned task are turned into a Result here.
            var task = _projectDataService.GetProjectDefinition(EnvironmentId!, projectId);
            try
            {
                await Task.WhenAll(task);
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    return new Result(task.Result);
                }
                if (task.Status == TaskStatus.Faulted)
                {
                    return new Result($"{errorTitle} {task.Exception!.Message}");
                }
                return new Result($"GetProjectDefinition({projectId}) failed ");
            }
            catch (Exception e)
            {
                return new Result($"{errorTitle} {e.Message}");
            }
        }

        /// <summary>
        /// Converts each photo, document and signature export into a GeoJSON file at the export's
        /// FileName and stores the service's outcome in TransformResult. The source is the working
        /// file of the array property result whose PropertyName matches the export's. If none
        /// matches, ArgumentNullException is thrown and no later exports are converted. Exports are
        /// handled photos first, then documents, then signatures, awaiting each in turn.
        /// </summary>
        private async Task SaveTransformResults(ExportResult exportResult, IEnumerable<ArrayPropertyResult> fields)
        {
            foreach (var photoFieldExportResult in exportResult.PhotoExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName)!;
                if (field is null)
                {
                    throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                }

                photoFieldExportResult.TransformResult = await _geoJSONFileImportDomainService.SaveAsGeoJSONFile(field.WorkingFile, photoFieldExportResult.FileName);
            }
            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName)!;
                if (field is null)
                {
                    throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                }

                documentFieldExportResult.TransformResult = await _geoJSONFileImportDomainService.SaveAsGeoJSONFile(field.WorkingFile, documentFieldExportResult.FileName);
            }
            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName)!;
                if (field is null)
                {
                    throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                }

                signatureFieldExportResult.TransformResult = await _geoJSONFileImportDomainService.SaveAsGeoJSONFile(field.WorkingFile, signatureFieldExportResult.FileName);
            }
        }
    }
}
