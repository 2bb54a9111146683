/*
 * Runs one file import into a destination dataset, choosing a create, replace, append,
 * append-with-update, update-matching or merge path from the import action in the settings. Import
 * copies the environment, payload and dataset settings into instance fields, optionally logs
 * list-value violations, then dispatches to one private handler that reads those fields. Each
 * handler first asks the import worker to prepare the payload, which leaves a feature-collection
 * JSON path on the payload. It then hands that path to the data service together with the log file
 * path fixed when the handler was constructed. A parent dataset, when present, switches each
 * record-writing call to its link-to-parent variant; an external Id field, when present, switches
 * the append/update, update-matching and merge paths to the variants that take that field's Id.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace lorledex.Workers.Import
{
    /// <summary>
    /// Holds per-import state in fields, so one instance serves one Import call at a time; a second
    /// call overwrites every field except the log file path.
    /// </summary>
    public class ImportActionHandler
    {
        private readonly ILogger<ImportActionHandler> _logger;
        private IFeatureCollectionDataService _featureCollectionDataService;
        private IImportWorker _importWorker;
        /// <summary>
        /// Environment passed to the data-service calls and to list validation; assigned by Import.
        /// </summary>
        private string EnvironmentId;
        /// <summary>
        /// Supplied by the caller; the preparation calls leave the generated JSON file path in its
        /// FeatureCollectionJsonFile, which the handlers read back afterwards.
        /// </summary>
        private ImportResult _payload;
        private FileImportSettings _fileImportSettings;
        private List<KField> _updateFields; // fields that are being updated in a Merge/Update
        private KField _externalIdField; // the field to use to match records in the destination dataset with the incoming data
        /// <summary>
        /// Taken from the file settings, not the dataset settings, and only consulted for Append,
        /// where it selects the external-Id path.
        /// </summary>
        private bool _useExternalIdField;
        /// <summary>
        /// Target of every record write; for New it is replaced by a dataset built from the freshly
        /// saved feature type.
        /// </summary>
        private KDataset _destDataset;
        private KDataset _parentDestDataset; // if set, then created datasets will have a parent - destDataset - a children
        /// <summary>
        /// Fixed once in the constructor, so every import run through the same instance writes to
        /// the same log file.
        /// </summary>
        private string _importLogFilePath;
        public string ImportLogFilePath
        {
            get
            {
                return _importLogFilePath;
            }
        }

        /// <summary>
        /// Building the handler touches the file system, because the log path is generated here and
        /// its folder created if missing.
        /// </summary>
        public ImportActionHandler(ILogger<ImportActionHandler> logger, IImportWorker importWorker, IFeatureCollectionDataService featureCollectionDataService)
        {
            _logger = logger;
            _importWorker = importWorker;
            _featureCollectionDataService = featureCollectionDataService;
            _importLogFilePath = GenerateTempLogFilePath();
        }

        /// <summary>
        /// Entry point, and it must run before any handler because the handlers read only the
        /// fields assigned here. Example: Append with UseExternalIdField true goes to
        /// HandleAppendUsingExternalId; with it false, Append shares HandleAppendOrReplace with
        /// Replace but skips the deletion.
        /// </summary>
        public async Task<ResultBase> Import(string envId, FileImportSettings fileImportSettings, ImportResult payload, DatasetImportSettings importDatasetSettings)
        {
            EnvironmentId = envId;
            _fileImportSettings = fileImportSettings;
            _payload = payload;
            _destDataset = importDatasetSettings.DestDataset;
            _parentDestDataset = importDatasetSettings.ParentDestDataset;
            _updateFields = importDatasetSettings.UpdateFields;
            _externalIdField = importDatasetSettings.ExternalIdField;
            _useExternalIdField = fileImportSettings.UseExternalIdField;

            // The check runs before any preparation, so it validates whatever JSON path the
            // payload already holds; violations are only logged as warnings and never stop the
            // import.
            if (_fileImportSettings.CheckListValues)
            {
                _logger.LogInformation("Checking values for any list fields");
                await CheckListValues();
            }

            switch (_fileImportSettings.TypeOfImport)
            {
                case ImportAction.New:
                    return await HandleNew();
                case ImportAction.Replace:
                    return await HandleAppendOrReplace();
                case ImportAction.Append:
                    if (_useExternalIdField)
                    {
                        return await HandleAppendUsingExternalId();
                    }
                    else
                    {
                        return await HandleAppendOrReplace();
                    }
                case ImportAction.AppendAndUpdate:
                    return await HandleAppendUpdate();
                case ImportAction.UpdateMatchingFields:
                    return await HandleUpdateMatchingFields();
                case ImportAction.Update:
                    return await HandleUpdateNominatedFields();
                // Any action outside the six listed cases throws, so a new ImportAction value
                // needs its own case here.
                default:
                    throw new Exception("Unknown import action");
            }
        }

        /// <summary>
        /// Creates the temp folder first so the log file can later be written to this path, then
        /// returns a unique file name inside it.
        /// </summary>
        private string GenerateTempLogFilePath()
        {
            var dir = PathHelper.TemporaryFolder;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // A new Guid per handler keeps log files from separate handlers apart.
            return System.IO.Path.Combine(PathHelper.TemporaryFolder, $"import-log_{Guid.NewGuid().ToString()}.json");
        }

        /// <summary>
        /// Create a new dataset with the name provided
        /// </summary>
        private async Task<ResultBase> HandleNew()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature-collection.json'");
            // Preparation runs before the payload's feature type is renamed and saved below.
            await _importWorker.PrepareForImport(_payload);
            // Import only routes New to this method, so through the switch this branch runs on
            // every call.
            if (_fileImportSettings.TypeOfImport == ImportAction.New)
            {
                _logger.LogInformation($"Creating dataset '{_fileImportSettings.Dataset}' in database");
                // The dataset name from the file settings overrides whatever alias the payload's
                // feature type already had.
                _payload.ImportedFeatureType.Alias = _fileImportSettings.Dataset;
                await _featureCollectionDataService.SaveFeatureType(EnvironmentId, _payload.ImportedFeatureType);
                // Records are uploaded to the newly saved type, so any DestDataset given in the
                // settings is not used for New.
                _destDataset = new KDataset(_payload.ImportedFeatureType);
            }
            _logger.LogInformation($"Uploading records to dataset '{_fileImportSettings.Dataset}'");
            Task<ResultBase> saveFeaturesTask;
            // Only the link-to-parent variant receives the parent's Id; otherwise both calls take
            // the same arguments.
            if (_parentDestDataset is null)
            {
                saveFeaturesTask = _featureCollectionDataService.Create(EnvironmentId, _destDataset.Id, _payload.FeatureCollectionJsonFile, _importLogFilePath);
            }
            else
            {
                saveFeaturesTask = _featureCollectionDataService.CreateAndLinkToParent(EnvironmentId, _destDataset.Id, _payload.FeatureCollectionJsonFile, _importLogFilePath, _parentDestDataset.Id);
            }
            await saveFeaturesTask;
            // Result is read only after the await, so it returns the finished value without
            // blocking.
            return saveFeaturesTask.Result;
        }

        /// <summary>
        /// Append or overwrite data in an existing dataset
        /// </summary>
        private async Task<ResultBase> HandleAppendOrReplace()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature - collection.json'");
            // All five flags are false here, while the other refresh paths set some of them, so
            // compare those calls before changing one.
            var prepareForAppendTask = _importWorker.PrepareForRefreshExistingDataset(_payload, _updateFields.ToArray(), false, false, false, false, false);
            await prepareForAppendTask;
            if (prepareForAppendTask.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception("Prepare for append task did not run to completion");
            }
            var jsonPath = _payload.FeatureCollectionJsonFile;
            // An empty path stops the method with an exception before anything is deleted for
            // Replace.
            if (string.IsNullOrEmpty(jsonPath))
            {
                throw new Exception("Prepare for append task failed. JSON file not created");
            }

            // Deletion happens only after the JSON file is confirmed, so a failed preparation
            // leaves the existing records untouched; Append skips this step and otherwise runs the
            // same way.
            if (_fileImportSettings.TypeOfImport == ImportAction.Replace)
            {
                _logger.LogInformation($"Deleting records in dataset '{_fileImportSettings.Dataset}'");
                await _importWorker.DeleteAllRecords(EnvironmentId, _destDataset.Id);
            }
            _logger.LogInformation($"Appending records to dataset '{_destDataset.Alias}'");
            Task<ResultBase> appendRecordsTask;
            if (_parentDestDataset is null)
            {
                // ImportMode.Create serves both Replace and Append, since after the Replace
                // deletion the dataset holds none of the old records.
                appendRecordsTask = _featureCollectionDataService.RefreshExistingDataset(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Create);
            }
            else
            {
                appendRecordsTask = _featureCollectionDataService.RefreshExistingDatasetAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Create, _parentDestDataset.Id);
            }
            // The catch rethrows unchanged, so data-service errors reach the caller of Import with
            // their original stack.
            try
            {
                await Task.WhenAll(appendRecordsTask);
                if (appendRecordsTask.Status == TaskStatus.RanToCompletion)
                {
                    return appendRecordsTask.Result;
                }
                else if (appendRecordsTask.Status == TaskStatus.Faulted)
                {
                    throw appendRecordsTask.Exception; // rethrow aggregated exception
                }
            }
            catch (Exception)
            {
                throw;
            }
            return appendRecordsTask.Result;
        }

        private async Task<ResultBase> HandleAppendUsingExternalId()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature-collection.json'");
            // Fails before any preparation when no external Id field is configured, since this
            // path has nothing else to match on.
            if(_externalIdField == null)
            {
                throw new Exception($"No unique field set for append using unique Id field");
            }
            _updateFields.Add(_externalIdField); // we need the external Id field to be included in the JSON file so we can use it to match records in the dataset
            // Only the third flag is set; the append/update and update-matching paths set that
            // same flag exactly when an external Id field exists.
            var prepareForAppendTask = _importWorker.PrepareForRefreshExistingDataset(_payload, _updateFields.ToArray(), false, false, true, false, false);
            await prepareForAppendTask;
            if (prepareForAppendTask.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception("Prepare for append using external Id task did not run to completion");
            }
            var jsonPath = _payload.FeatureCollectionJsonFile;
            if (string.IsNullOrEmpty(jsonPath))
            {
                throw new Exception("Prepare for append using external Id task failed. JSON file not created");
            }
            _logger.LogInformation($"Appending records to dataset '{_destDataset.Alias}' using unique Id field '{_externalIdField.ExportName}'");
            Task<ResultBase> appendRecordsTask;
            if (_parentDestDataset is null)
            {
                // Same Create mode as a plain append, but the service also receives the external
                // field's Id for matching incoming records against existing ones.
                appendRecordsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalId(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Create, _externalIdField.Id);
            }
            else
            {
                appendRecordsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalIdAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Create, _externalIdField.Id, _parentDestDataset.Id);
            }
            try
            {
                await Task.WhenAll(appendRecordsTask);
                if (appendRecordsTask.Status == TaskStatus.RanToCompletion)
                {
                    return appendRecordsTask.Result;
                }
                else if (appendRecordsTask.Status == TaskStatus.Faulted)
                {
                    throw appendRecordsTask.Exception; // rethrow aggregated exception
                }
            }
            catch (Exception)
            {
                throw;
            }
            return appendRecordsTask.Result;
        }

        private async Task<ResultBase> HandleAppendUpdate()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature-collection.json'");
            // The second flag is set here and in the update-matching path but in neither
            // append-only path; the third is true exactly when an external Id field is set, and
            // unlike the external-Id append a missing field is not an error.
            var prepareForAppendUpdateTask = _importWorker.PrepareForRefreshExistingDataset(_payload, _updateFields.ToArray(), false, true, _externalIdField is not null, false, false);
            await prepareForAppendUpdateTask;
            if (prepareForAppendUpdateTask.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception("Prepare for append/update task did not run to completion");
            }
            var jsonPath = _payload.FeatureCollectionJsonFile;
            if (string.IsNullOrEmpty(jsonPath))
            {
                throw new Exception("Prepare for append/update task failed. JSON file not created");
            }
            // When no external field is set, the log names _id as the match key.
            _logger.LogInformation($"Appending/updating records in dataset '{_destDataset.Alias}' using unique Id field '{(_externalIdField is null ? "_id" : _externalIdField.ExportName)}'");
            Task<ResultBase> appendUpdateRecordsTask;
            // Four-way choice of matching by external Id or not, crossed with linking to a parent
            // or not; all four pass ImportMode.CreateUpdate.
            if (_externalIdField is not null)
            {
                if (_parentDestDataset is null)
                {
                    appendUpdateRecordsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalId(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.CreateUpdate, _externalIdField.Id);
                }
                else
                {
                    appendUpdateRecordsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalIdAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.CreateUpdate, _externalIdField.Id, _parentDestDataset.Id);
                }
            }
            else
            {
                if (_parentDestDataset is null)
                {
                    appendUpdateRecordsTask = _featureCollectionDataService.RefreshExistingDataset(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.CreateUpdate);
                }
                else
                {
                    appendUpdateRecordsTask = _featureCollectionDataService.RefreshExistingDatasetAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.CreateUpdate, _parentDestDataset.Id);
                }
            }
            try
            {
                await Task.WhenAll(appendUpdateRecordsTask);
                // Unlike the append paths there is no RanToCompletion branch; the result is read
                // after the try.
                if (appendUpdateRecordsTask.Status == TaskStatus.Faulted)
                {
                    throw appendUpdateRecordsTask.Exception; // rethrow aggregated exception
                }
            }
            catch (Exception)
            {
                throw;
            }
            return appendUpdateRecordsTask.Result;
        }

        private async Task<ResultBase> HandleUpdateMatchingFields()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature-collection.json'");
            // Preparation is identical to HandleAppendUpdate; this path differs only in its log
            // text and in passing ImportMode.Update on to the service.
            var prepareForAppendTask = _importWorker.PrepareForRefreshExistingDataset(_payload, _updateFields.ToArray(), false, true, _externalIdField is not null, false, false);
            await prepareForAppendTask;
            if (prepareForAppendTask.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception("Prepare for update matching fields task did not run to completion");
            }
            var jsonPath = _payload.FeatureCollectionJsonFile;
            if (string.IsNullOrEmpty(jsonPath))
            {
                throw new Exception("Prepare for update matching fields task failed. JSON file not created");
            }
            _logger.LogInformation($"Updating matching fields in records in dataset '{_destDataset.Alias}' using unique Id field '{(_externalIdField is null ? "_id" : _externalIdField.ExportName)}'");
            Task<ResultBase> updateMatchingFieldsTask;
            // Same four-way choice as append/update, with ImportMode.Update in each call.
            if (_externalIdField is not null)
            {
                if (_parentDestDataset is null)
                {
                    updateMatchingFieldsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalId(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Update, _externalIdField.Id);
                }
                else
                {
                    updateMatchingFieldsTask = _featureCollectionDataService.RefreshExistingDatasetByExternalIdAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Update, _externalIdField.Id, _parentDestDataset.Id);
                }
            }
            else
            {
                if (_parentDestDataset is null)
                {
                    updateMatchingFieldsTask = _featureCollectionDataService.RefreshExistingDataset(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Update);
                }
                else
                {
                    updateMatchingFieldsTask = _featureCollectionDataService.RefreshExistingDatasetAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, ImportMode.Update, _parentDestDataset.Id);
                }
            }
            try
            {
                await Task.WhenAll(updateMatchingFieldsTask);
                if (updateMatchingFieldsTask.Status == TaskStatus.Faulted)
                {
                    throw updateMatchingFieldsTask.Exception; // rethrow aggregated exception
                }
            }
            catch (Exception)
            {
                throw;
            }
            return updateMatchingFieldsTask.Result;
        }

        /// <summary>
        /// Update path: prepares with PrepareForMerge instead of the refresh preparation, and
        /// includes the external Id field only when one is set rather than requiring it.
        /// </summary>
        private async Task<ResultBase> HandleUpdateNominatedFields()
        {
            _logger.LogInformation($"Creating standard feature JSON file 'feature-collection.json'");
            if (_externalIdField is not null)
            {
                _updateFields.Add(_externalIdField); // we need the external Id field to be included in the JSON file so we can use it to match records in the dataset
            }
            // The single flag is false here, and the field array already holds the external Id
            // field when present.
            var prepareForUpdateTask = _importWorker.PrepareForMerge(_payload, _updateFields.ToArray(), false);
            await prepareForUpdateTask;
            if (prepareForUpdateTask.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception("Prepare for merge task did not run to completion");
            }
            var jsonPath = _payload.FeatureCollectionJsonFile;
            if (string.IsNullOrEmpty(jsonPath))
            {
                throw new Exception("Prepare for merge task failed. JSON file not created");
            }
            _logger.LogInformation($"Updating records in dataset '{_destDataset.Alias}'");
            Task<ResultBase> updateNominatedFieldsTask;
            // Plain Merge variants run without an external field and the ByExternalId variants
            // receive the field's Id; each pair also switches on the parent dataset.
            if (_externalIdField is null)
            {
                if (_parentDestDataset is null)
                {
                    updateNominatedFieldsTask = _featureCollectionDataService.Merge(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath);
                }
                else
                {
                    updateNominatedFieldsTask = _featureCollectionDataService.MergeAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, _parentDestDataset.Id);
                }
            }
            else
            {
                if (_parentDestDataset is null)
                {
                    updateNominatedFieldsTask = _featureCollectionDataService.MergeByExternalId(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, _externalIdField.Id);
                }
                else
                {
                    updateNominatedFieldsTask = _featureCollectionDataService.MergeByExternalIdAndLinkToParent(EnvironmentId, _destDataset.Id, jsonPath, _importLogFilePath, _externalIdField.Id, _parentDestDataset.Id);
                }
            }
            try
            {
                await Task.WhenAll(updateNominatedFieldsTask);
                if (updateNominatedFieldsTask.Status == TaskStatus.RanToCompletion)
                {
                    return updateNominatedFieldsTask.Result;
                }
                else if (updateNominatedFieldsTask.Status == TaskStatus.Faulted)
                {
                    throw updateNominatedFieldsTask.Exception; // rethrow aggregated exception
                }
            }
            catch (Exception)
            {
                throw;
            }
            return updateNominatedFieldsTask.Result;
        }

        /// <summary>
        /// Asks the worker to validate list values for the update fields against the payload's JSON
        /// file and logs every value reported as outside its list. A null update-field list is
        /// passed as an empty array. Example: a result of {"Status": ["Open", "Shut"]} logs one
        /// header warning naming Status, then two indented value lines.
        /// </summary>
        private async Task CheckListValues()
        {
            var taskCheckListValues = _importWorker.ValidateListValues(EnvironmentId, _updateFields?.ToArray() ?? [], _payload.FeatureCollectionJsonFile);
            await taskCheckListValues;
            // Keys appear as field names in the warnings, each mapped to its rejected values; an
            // empty dictionary logs nothing.
            Dictionary<string, List<string>> notAllowed = taskCheckListValues.Result;
            // The count test only guards the loop, since an empty dictionary would produce no
            // warnings anyway.
            if (notAllowed.Count > 0)
            {
                foreach (var fkey in notAllowed.Keys)
                {
                    _logger.LogWarning("The following values for field '" + fkey + "' are not in its associated list:");
                    foreach (var val in notAllowed[fkey])
                    {
                        _logger.LogWarning("    '" + val + "'");
                    }

                }

            }
        }

    }
}
