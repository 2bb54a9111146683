/*
 * Checks import settings against an environment's datasets before and after a file is converted,
 * rewrites temporary GeoJSON feature collection files for import, and replays a dataset's records
 * into an environment. DoPreConversionChecks resolves the destination and parent datasets and, for
 * Update, the nominated update and key fields. The DatasetImportSettings it returns is handed to
 * DoPostConversionChecks with the converted ImportResult, which matches file fields to dataset
 * fields by name and type. The PrepareFor methods each run a GDALWorker step on a separate task,
 * delete the input file and point the ImportResult at a freshly written temp file. Import runs the
 * cascade-update integrity rules and saves the feature type before replicating records, all
 * through the injected data services.
 */
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.entities.Strings;
using lorledex.helper;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using lorledex.inout.NewtonsoftJson.Entities;
using lorledex.interfaces;
using lorledex.Workers.Import;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lorledex.IntegrityRules;

namespace lorledex.Workers.Import
{

    /// <summary>
    /// Checks and prepares feature collections for import into a dataset
    /// </summary>
    public class ImportWorker : IImportWorker
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ImportWorker> _logger;
        /// <summary>
        /// Roles of the data services: the feature collection service saves feature types and
        /// replicates records, the profile service lists and deletes datasets, the query service
        /// loads queries for UpdateForm, and the list service supplies list values for
        /// ValidateListValues.
        /// </summary>
        private readonly IFeatureCollectionDataService _featureCollectionDataService;
        private readonly IProfileDataService _profileDataService;
        private readonly IQueryDataService _queryDataService;
        private readonly IListDataService _listDataService;
        private readonly FeatureTypesToProjectsReferentialIntegrity _featureTypesToProjectRule;
        private readonly FeatureTypesToQueriesReferentialIntegrity _featureTypesToQueriesRule;
        private readonly FeatureTypesToFeatureTypesDeleteReferentialIntegrity _featureTypesToFeatureTypeDeleteRule;
        private readonly FeatureTypesToFeatureTypesUpdateReferentialIntegrity _featureTypesToFeatureTypeUpdateRule;

        /// <summary>
        /// Filled in the constructor with the four injected rules in a fixed order. UpdateForm
        /// walks this list in that order and runs only the rules whose Action is CascadeUpdate.
        /// </summary>
        private List<IReferentialIntegrity> _integrityRules = new List<IReferentialIntegrity>();

        /// <summary>
        /// Set once per instance to a unique "w_feature-collection_&lt;guid&gt;.json" path in the
        /// temporary folder. Only the folder is created; no file is written to this path here.
        /// </summary>
        public string WorkingFeatureCollectionPath { get; private set; }

        public ImportWorker(Microsoft.Extensions.Logging.ILogger<ImportWorker> logger,
            IFeatureCollectionDataService featureCollectionDataService,
            IQueryDataService queryDataService,
            IProfileDataService profileDataService,
            IListDataService listDataService,
            FeatureTypesToProjectsReferentialIntegrity featureTypesToProjectRule,
            FeatureTypesToQueriesReferentialIntegrity featureTypesToQueriesRule,
            FeatureTypesToFeatureTypesDeleteReferentialIntegrity featureTypesToFeatureTypeDeleteRule,
            FeatureTypesToFeatureTypesUpdateReferentialIntegrity featureTypesToFeatureTypeUpdateRule
        )
        {
            this._logger = logger;
            this._featureCollectionDataService = featureCollectionDataService;
            this._profileDataService = profileDataService;
            this._queryDataService = queryDataService;
            this._listDataService = listDataService;
            this._featureTypesToProjectRule = featureTypesToProjectRule;
            this._featureTypesToQueriesRule = featureTypesToQueriesRule;
            this._featureTypesToFeatureTypeDeleteRule = featureTypesToFeatureTypeDeleteRule;
            this._featureTypesToFeatureTypeUpdateRule = featureTypesToFeatureTypeUpdateRule;
            // The order of these Add calls is the order in which UpdateForm applies the rules.
            _integrityRules.Add(_featureTypesToProjectRule);
            _integrityRules.Add(_featureTypesToQueriesRule);
            _integrityRules.Add(_featureTypesToFeatureTypeDeleteRule);
            _integrityRules.Add(_featureTypesToFeatureTypeUpdateRule);
            // Generating the path creates the temporary folder if it is missing, so constructing
            // the worker already touches the file system.
            this.WorkingFeatureCollectionPath = this.GenerateWorkingFeatureCollectionPath();
        }




        /// <summary>
        /// Runs before conversion, when only the settings and the environment's existing datasets
        /// are known. Each inconsistency throws a plain Exception with a message meant for the
        /// user; otherwise the returned settings carry the resolved destination dataset, the
        /// optional parent dataset and, for Update, the update and key fields. The result is meant
        /// to be passed on to DoPostConversionChecks.
        /// </summary>
        public async Task<DatasetImportSettings> DoPreConversionChecks(
            LorledexEnvironment env,
            FileImportSettings fileImportSettings,
            ImportAction? typeOfImport)
        {

            var datasetAlias = fileImportSettings.Dataset;
            var parentDataset = fileImportSettings.ParentDataset;
            var useParentDataset = fileImportSettings.UseParentDataset;
            var fieldsToUpdate = fileImportSettings.FieldsToUpdate;
            var useExternalIdField = fileImportSettings.UseExternalIdField;
            var externalIdField = fileImportSettings.ExternalIdField;

            DatasetImportSettings result = new DatasetImportSettings();
            // The alias is only used for the log message; datasets are fetched by the
            // environment's Id.
            _logger.LogInformation("Getting datasets for environment '{0}'", env.Alias);
            // get list of datasets
            var datasets = await GetDatasets(env.Id);
            // A dataset matches if either its alias or its id equals the given value. If one
            // dataset has alias "roads" and another has id "roads", both match, the count is 2 and
            // any non-New action throws below.
            var destDatasets = datasets.Where(ds => ds.Alias == datasetAlias || ds.Id == datasetAlias).ToList();
            // Computed even when UseParentDataset is false, but its count is only checked when
            // that flag is set.
            var parentDatasets = datasets.Where(ds => ds.Alias == parentDataset || ds.Id == parentDataset).ToList();


            this._logger.LogInformation("Import Action: {0}", typeOfImport.GetDescription());

            // A null action is also not New, so it is validated like an update and needs
            // exactly one existing dataset.
            if (typeOfImport != ImportAction.New) // update or refresh or refresh new records only or merge
            {
                _logger.LogInformation("Checking if dataset '{0}' exists", datasetAlias);

                // Validate
                if (destDatasets.Count > 1)
                {
                    throw new Exception($"import action is '{typeOfImport.GetDescription()}' but there is more than one dataset with name '{datasetAlias}'");
                }
                // Parent checks run only when UseParentDataset is set. ParentDataset alone does
                // not trigger them, although DoPostConversionChecks reacts to it.
                if (useParentDataset && parentDatasets.Count > 1)
                {
                    throw new Exception($"there is more than one parent dataset with name '{parentDataset}'");
                }
                if (destDatasets.Count <= 0)
                {
                    throw new Exception($"import action is '{typeOfImport.GetDescription()}' but dataset '{datasetAlias}' does not exist");
                }
                if (useParentDataset && parentDatasets.Count <= 0)
                {
                    throw new Exception($"the parent dataset '{parentDataset}' does not exist");
                }

                // New leaves DestDataset null. DoPostConversionChecks reads it only for other
                // actions.
                result.DestDataset = destDatasets[0];
                if (useParentDataset)
                {
                    result.ParentDestDataset = parentDatasets[0];
                }
            }

            // A child is any other dataset whose feature type has a link rule pointing at the
            // destination's Id. DestDataset is set here because Replace is not New.
            if (typeOfImport == ImportAction.Replace) // check for child datasets
            {
                // The destination itself is excluded from the candidates, so a link rule pointing
                // at itself does not count as a child.
                List<KDataset> childDatasets = GetChildDatasets(result.DestDataset, datasets.Where(ds => ds.Id != result.DestDataset.Id).ToList());
                if (childDatasets.Count > 0)
                {
                    _logger.LogWarning("WARNING: dataset '{0}' has child dataset(s) {1}", datasetAlias, string.Join(", ", childDatasets.Select(ds => $"'{ds.Alias}'")));
                    _logger.LogWarning("Replacing the dataset will lose links to records in child dataset(s).");
                    // The warning does not stop the import. The early return yields the same
                    // result the method would reach anyway, because the checks below apply only to
                    // New and Update.
                    return result;
                }
            }

            // New is not checked against parent datasets at all.
            if (typeOfImport == ImportAction.New && destDatasets.Count >= 1)
            {
                throw new Exception($"import action is '{ImportAction.New.GetDescription()}' but dataset '{datasetAlias}' already exists. Use --action={ImportAction.Replace.GetDescription()} to replace all the records in an existing dataset");
            }
            if (typeOfImport == ImportAction.Update)
            {
                _logger.LogInformation("Checking if update fields exist");
                // Each requested name must equal a destination field's ExportName exactly. The
                // first unknown name throws, and the resolved fields keep the requested order.
                result.UpdateFields = GetUpdateFields(result.DestDataset, fieldsToUpdate);


                // The key field is optional for Update at this stage. DoPostConversionChecks
                // resolves it again and checks that the file also has it.
                if (useExternalIdField)
                {
                    _logger.LogInformation("Checking if key field exists");
                    result.ExternalIdField = GetExternalIdField(result.DestDataset, externalIdField);
                }
            }

            return result;
        }
        /// <summary>
        /// Runs after conversion with the converted payload. It reads the settings produced by
        /// DoPreConversionChecks and updates them in place, setting UpdateFields and
        /// ExternalIdField. It returns nothing and signals every failure by throwing.
        /// </summary>
        public void DoPostConversionChecks(
            ImportResult payload,
            FileImportSettings fileImportSettings,
            ImportAction? typeOfImport,
            DatasetImportSettings datasetImportSettings,
            string filePath)
        {
            var parentDataset = fileImportSettings.ParentDataset;
            var useExternalIdField = fileImportSettings.UseExternalIdField;
            var externalIdField = fileImportSettings.ExternalIdField;
            FeatureType importFeatureType = payload.ImportedFeatureType;
            bool hasLorledexIdField = payload.HasLorledexIdField;
            KDataset destinationDataset = datasetImportSettings.DestDataset;

            if (typeOfImport == ImportAction.Append ||
                typeOfImport == ImportAction.AppendAndUpdate ||
                typeOfImport == ImportAction.UpdateMatchingFields ||
                typeOfImport == ImportAction.Replace)
            {

                // Get list of fields that can be updated
                _logger.LogInformation("Checking for compatible fields");

                // Item1 holds the destination fields matched by name and convertible type, in file
                // order. Item2 holds fields built from the file's non-system fields that found no
                // match. This call also fills any empty export names on the destination fields
                // with their Id.
                var mergeFieldResult = CompareFields(importFeatureType, destinationDataset);

                // Zero matches throws. For example, a file whose only fields are "_id" plus names
                // absent from the dataset yields an empty Item1, because "_" fields are never
                // compared.
                if (mergeFieldResult.Item1.Count == 0)
                {
                    throw new Exception($"no matching fields between dataset '{destinationDataset.Alias}' and file '{filePath}'");
                }
                _logger.LogInformation(String.Format("Using matched fields: {0}", String.Join(", ", mergeFieldResult.Item1.Select(f => f.ExportName))));
                if (mergeFieldResult.Item2.Count > 0)
                {
                    _logger.LogInformation(String.Format("Skipped destination fields: {0}", String.Join(", ", mergeFieldResult.Item2.Select(f => f.ExportName))));
                }
                // For these four actions this overwrites any UpdateFields set before conversion.
                // Update (update_nominated) keeps the fields resolved in DoPreConversionChecks.
                datasetImportSettings.UpdateFields = mergeFieldResult.Item1;
            }




            // Append needs a key only when an external id field is chosen. The other three actions
            // always need one.
            if ((typeOfImport == ImportAction.Append && useExternalIdField) ||
                 typeOfImport == ImportAction.UpdateMatchingFields ||
                 typeOfImport == ImportAction.AppendAndUpdate ||
                 typeOfImport == ImportAction.Update)
            {
                //require key field
                if (useExternalIdField)
                {
                    // The key field must exist under the same name in the file (FieldName) and in
                    // the destination dataset (ExportName). The file is checked here, and
                    // GetExternalIdField throws for the dataset.
                    if (importFeatureType.Fields.Where(f => f.FieldName == externalIdField).Count() == 0)
                    {
                        throw new Exception($"Unique id field '{externalIdField}' does not exist in file '{filePath}'");
                    }
                    else
                    {
                        // This replaces any key field resolved before conversion with the one
                        // looked up again in the destination dataset.
                        datasetImportSettings.ExternalIdField = GetExternalIdField(destinationDataset, externalIdField);
                    }
                }
                else if (!hasLorledexIdField)
                {
                    throw new Exception($"import action '{typeOfImport.GetDescription()}' requires a field that has unique values. Either specify a key field with the '--uif' switch or ensure that the import file has the lorledex system field '_id'");
                }
            }
            // Triggered by a non-empty ParentDataset, independent of UseParentDataset. A null
            // action also passes the first two conditions.
            if (typeOfImport != ImportAction.New &&
                typeOfImport != ImportAction.Replace &&
                !string.IsNullOrEmpty(parentDataset))
            {
                // The name match is exact and case-sensitive.
                if (importFeatureType.Fields.Where(f => f.FieldName == "_parent_id").Count() == 0)
                {
                    throw new Exception($"Parent id field '_parent_id' does not exist in file '{filePath}'");
                }
            }


        }
        /// <summary>
        /// The merge helper deletes both input files once the merge finishes, so neither path is
        /// usable afterwards. Each aggregate detail with a non-empty ResultType logs one line; for
        /// example, ColumnName "status", ResultCount 3 and ResultType "updated" log "status: 3
        /// row(s) updated". The returned path is the merged log file.
        /// </summary>
        public async Task<string> CreateActionLogFile(string featureCollectionJson, string importLogFilePath)
        {
            var topLevelResult = await MergeFeatureCollectionWithImportLogFile(featureCollectionJson, importLogFilePath);

            foreach (var result in topLevelResult.AggregateDetails)
            {
                if (!String.IsNullOrEmpty(result.ResultType))
                {
                    _logger.LogInformation($"{result.ColumnName}: {result.ResultCount} row(s) {result.ResultType}");
                }
            }

            return topLevelResult.JsonFeatureCollectionImportLogFilePath;
        }
        /// <summary>
        /// Returns the default unsuccessful SaveResult when the item is not a KDataset or the
        /// import type is not EnvironmentImport. In every other case the outcome comes from
        /// UpdateForm or from replication.
        /// </summary>
        public async Task<IResult> Import(
            string envId,
            ICatalogueItem item,
            ImportExportFileType importFileType,
            ImportType importType,
            ImportFlags importFlags)
        {
            // Prepare the default return result
            IResult result = new SaveResult { Success = false };

            // get item to import
            if (item is not KDataset)
            {
                return result;
            }
            KDataset profileItem = item as KDataset;

            // determine import method
            if (importType == ImportType.EnvironmentImport)
            {
                SaveResult response = null;
                // Related items and the feature type are updated before records are replicated. A
                // faulted step throws and an unsuccessful one is returned, so either stops the import.
                SaveResult formResult = await UpdateForm(envId, profileItem);
                if (!formResult.Success)
                {
                    return formResult;
                }

                string jsonFileName = profileItem.FeatureCollectionJson;
                FeatureType associateFeatureType = profileItem.GetAssociatedObject();
                // The linked path reads the first link rule's Id as the parent to link to, so the
                // feature type is expected to have at least one link rule when CreateParent is
                // set.
                if (importFlags.HasFlag(ImportFlags.CreateParent))
                {
                    response = await this.ReplicateAndLinkFeatureCollection(envId, jsonFileName, associateFeatureType);
                }
                else
                {
                    // An empty FeatureCollectionJson makes either helper return an unsuccessful
                    // result without calling the service.
                    response = await ReplicateFeatureCollection(envId, jsonFileName, associateFeatureType);
                }

                return response;
            }
            return result;
        }
        /// <summary>
        /// Deletes every record of the dataset with the given feature type id. A faulted delete
        /// surfaces as the service's own exception from the await, and the catch rethrows it
        /// unchanged. A completed delete with a null or unsuccessful result throws with the
        /// service's message; otherwise the service's result is returned.
        /// </summary>
        public async Task<DeleteResult> DeleteAllRecords(string envId, string featureTypeId)
        {

            // Delete all records
            var deleteRecordsTask = _profileDataService.DeleteProfileDataset(envId, featureTypeId);
            try
            {
                await Task.WhenAll(deleteRecordsTask);
                if (deleteRecordsTask.Status == TaskStatus.RanToCompletion)
                {
                    if (deleteRecordsTask.Result == null)
                    {
                        throw new Exception("delete failed");
                    }
                    if (!deleteRecordsTask.Result.Success)
                    {
                        throw new Exception(deleteRecordsTask.Result.Message);
                    }
                    return deleteRecordsTask.Result;
                }
                else if (deleteRecordsTask.Status == TaskStatus.Faulted)
                {
                    throw new Exception("delete failed Task.Status = TaskStatus.Faulted");
                }
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// validate list fields have the correct values
        /// </summary>
        /// <param name="envId"></param>
        /// <param name="mergeFields"></param>
        /// <param name="featureCollectionJsonFile"></param>
        public async Task<Dictionary<string, List<string>>> ValidateListValues(
            string envId,
            KField[] mergeFields,
            string featureCollectionJsonFile)
        {
            // Keyed by field name. A field appears only if some feature had an invalid or missing
            // value, so an empty dictionary means every list value was found.
            Dictionary<string, List<string>> invalidListItems = new Dictionary<string, List<string>>();
            // Only fields whose InputType is List are validated; all other merge fields are
            // ignored.
            List<KField> listFields = new List<KField>();
            foreach (KField mergeField in mergeFields)
            {
                if (mergeField.InputType == FieldInputTypes.List)
                {
                    listFields.Add(mergeField);
                }
            }
            Dictionary<string, ListDTO> listDTOs = new Dictionary<string, ListDTO>();
            foreach (var listField in listFields)
            {
                // Lists are fetched one after another, one call per list field, before the file is
                // read.
                var list = await this._listDataService.GetList(envId, listField.ListId);
                // Keyed by export name, the name of the file's column. Two merge fields with the
                // same name would make Add throw.
                listDTOs.Add(listField.ExportName, list);
            }

            // Features are streamed one at a time through Next and CurrentFeature. The reader is
            // disposed when the loop ends or throws, so the file is not held open afterwards.
            using (GeoJSONFeatureTransformer reader = new GeoJSONFeatureTransformer(featureCollectionJsonFile))
            {
                while (reader.Next())
                {
                    GeoJSONFeature currentFeature = reader.CurrentFeature;
                    // Example: field "colour" with list values red and blue, and features "red",
                    // "green", "" and "green", gives {"colour": ["green", "[no value found]"]}.
                    // Each distinct bad value is recorded once per field, in the order it was
                    // first seen.
                    foreach (var fieldId in listDTOs.Keys)
                    {
                        // get property value
                        object fieldValue = currentFeature.GetProperty(fieldId);
                        // Only non-empty string values are looked up. Null, empty and non-string
                        // values such as numbers all go to the "[no value found]" branch.
                        if (fieldValue as string != null && !String.IsNullOrEmpty((string)fieldValue))
                        {
                            if (!listDTOs[fieldId].Values.Contains(fieldValue))
                            {
                                string invalidValue = fieldValue.ToString();
                                if (!invalidListItems.ContainsKey(fieldId))
                                {
                                    invalidListItems.Add(fieldId, new List<string>());
                                }
                                if (!invalidListItems[fieldId].Contains(invalidValue))
                                {
                                    invalidListItems[fieldId].Add(invalidValue);
                                }
                            }
                        }
                        else // listfield has no value
                        {
                            if (!invalidListItems.ContainsKey(fieldId))
                            {
                                invalidListItems.Add(fieldId, new List<string>());
                            }
                            if (!invalidListItems[fieldId].Contains("[no value found]"))
                            {
                                invalidListItems[fieldId].Add("[no value found]");
                            }
                        }
                    }
                }
            }
            return invalidListItems;
        }

        /// <summary>
        /// Validates that the result, its feature collection, its feature type and its file path
        /// are all present. It then rewrites the file through GDAL into a new temp file, deletes
        /// the input, rebuilds the feature type and points the result at the new file. If the GDAL
        /// step throws, the await rethrows, the input file is kept and the result is left
        /// unchanged.
        /// </summary>
        public async Task PrepareForImport(ImportResult importResult)
        {
            if (importResult == null)
            {
                throw new ArgumentNullException(nameof(importResult));
            }
            if (importResult.ImportedFeatureCollection == null)
            {
                throw new ArgumentNullException("importResult.ImportedFeatureCollection");
            }
            if (importResult.ImportedFeatureType == null)
            {
                throw new ArgumentNullException("importResult.ImportedFeatureType");
            }
            if (string.IsNullOrEmpty(importResult.FeatureCollectionJsonFile))
            {
                throw new ArgumentNullException("importResult.FeatureCollectionJsonFile");
            }

            string workingFeatureCollectionJson = importResult.FeatureCollectionJsonFile;

            // The task is created cold and started explicitly, so the file rewrite runs on the
            // scheduler rather than on the calling thread. The temp path is generated inside it.
            Task<string> task = new Task<string>(() =>
            {
                var tempFeatureCollectionFilepath = this.GenerateTempFeatureCollectionPath();

                GDALWorker.prepareForImport(
                    workingFeatureCollectionJson,
                    tempFeatureCollectionFilepath,
                    importResult.ImportedFeatureCollection
                );
                return tempFeatureCollectionFilepath;
            });
            task.Start();
            await Task.WhenAll(task);

            // delete the original file
            await FileHelper.Delete(workingFeatureCollectionJson);

            // // re-compute statistics
            importResult.ImportedFeatureType = GDALWorker.CreateFeatureType(importResult.ImportedFeatureType.Alias, importResult.ImportedFeatureCollection);

            // The task has already completed, so Result returns at once without blocking.
            importResult.FeatureCollectionJsonFile = task.Result;
            importResult.Success = true;
        }
        /// <summary>
        /// Follows the same pattern as PrepareForImport, but hands the append fields and the
        /// matching and linking flags straight to GDALWorker. It does not require or rebuild
        /// ImportedFeatureType. The input file is deleted only after the rewrite succeeds.
        /// </summary>
        public async Task PrepareForRefreshExistingDataset(ImportResult importResult, KField[] fieldsToAppend, bool generateBbox, bool matchRecords, bool matchOnExternalId, bool link, bool linkByExternalId)
        {
            if (importResult == null)
            {
                throw new ArgumentNullException(nameof(importResult));
            }
            if (importResult.ImportedFeatureCollection == null)
            {
                throw new ArgumentNullException("importResult.ImportedFeatureCollection");
            }
            if (string.IsNullOrEmpty(importResult.FeatureCollectionJsonFile))
            {
                throw new ArgumentNullException("importResult.FeatureCollectionJsonFile");
            }

            string workingFeatureCollectionJson = importResult.FeatureCollectionJsonFile;

            Task<string> task = new Task<string>(() =>
            {
                var savedFeatureCollectionJson = this.GenerateTempFeatureCollectionPath();

                GDALWorker.prepareForRefreshExistingDataset(
                    workingFeatureCollectionJson,
                    savedFeatureCollectionJson,
                    importResult.ImportedFeatureCollection,
                    fieldsToAppend,
                    generateBbox,
                    matchRecords, matchOnExternalId, link, linkByExternalId);
                return savedFeatureCollectionJson;
            });
            task.Start();
            await Task.WhenAll(task);

            await FileHelper.Delete(workingFeatureCollectionJson);

            importResult.FeatureCollectionJsonFile = task.Result;
            importResult.Success = true;
        }
        /// <summary>
        /// Follows the same pattern with the fields to merge and the bbox flag. Only the result and
        /// its file path are required; ImportedFeatureCollection is not read.
        /// </summary>
        public async Task PrepareForMerge(ImportResult importResult, KField[] fieldsToMerge, bool generateBbox)
        {
            if (importResult == null)
            {
                throw new ArgumentNullException(nameof(importResult));
            }
            if (string.IsNullOrEmpty(importResult.FeatureCollectionJsonFile))
            {
                throw new ArgumentNullException("importResult.FeatureCollectionJsonFile");
            }

            string workingFeatureCollectionJson = importResult.FeatureCollectionJsonFile;

            Task<string> task = new Task<string>(() =>
            {
                var savedFeatureCollectionJson = this.GenerateTempFeatureCollectionPath();

                GDALWorker.prepareForMerge(
                    workingFeatureCollectionJson,
                    savedFeatureCollectionJson,
                    fieldsToMerge,
                    generateBbox);
                return savedFeatureCollectionJson;
            });
            task.Start();
            await Task.WhenAll(task);

            await FileHelper.Delete(workingFeatureCollectionJson);

            importResult.FeatureCollectionJsonFile = task.Result;
            importResult.Success = true;
        }
        //========================== private methods ======================================

        private string GenerateWorkingFeatureCollectionPath()
        {
            // Creates the temporary folder on first use. The "w_" prefix and a fresh Guid keep
            // this name apart from the names produced by GenerateTempFeatureCollectionPath.
            string actionLogDirectory = PathHelper.TemporaryFolder;
            if (!System.IO.Directory.Exists(actionLogDirectory))
            {
                System.IO.Directory.CreateDirectory(actionLogDirectory);
            }
            return System.IO.Path.Combine(actionLogDirectory, $"w_feature-collection_{Guid.NewGuid().ToString()}.json");
        }


        /// <summary>
        /// Fetches all profiles of the environment and wraps each one in a KDataset. The returned
        /// list is sorted by alias in ascending order. A faulted fetch rethrows the service's
        /// exception.
        /// </summary>
        private async Task<List<KDataset>> GetDatasets(string envId)
        {
            // get existing datasets available for import
            var result = _profileDataService.GetProfiles(envId, default);
            try
            {
                await Task.WhenAll(result);
                if (result.Status == TaskStatus.RanToCompletion)
                {
                    int count = result.Result.Count();
                    var allDatasets = new List<KDataset>(count);
                    // The list is pre-sized to the profile count, and sorting by alias fixes the
                    // order in which matches are found in DoPreConversionChecks.
                    result.Result.OrderBy(o => o.Alias).ToList().ForEach(item =>
                    {
                        allDatasets.Add(new KDataset(item));
                    });
                    return allDatasets;
                }
                else if (result.Status == TaskStatus.Faulted)
                {
                    throw result.Exception;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return null;
        }
        /// <summary>
        /// Scans the link rules of every other dataset's feature type for the parent's Id. A
        /// dataset is added once per matching rule, so two rules pointing at the same parent list
        /// it twice. The entries are new KDataset objects built from the feature type, not the
        /// original datasets.
        /// </summary>
        private List<KDataset> GetChildDatasets(KDataset parentDataset, List<KDataset> allOtherDatasets)
        {
            List<KDataset> result = new(0);

            foreach (var dataset in allOtherDatasets)
            {
                var featureType = dataset.GetAssociatedObject();
                if (featureType.LinkRules != null && featureType.LinkRules.Count > 0)
                {
                    for (var i = 0; i < featureType.LinkRules.Count; i++)
                    {
                        if (featureType.LinkRules[i].Id == parentDataset.Id)
                        {
                            result.Add(new KDataset(featureType));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Merges the feature collection with the import log file and deletes both files
        /// </summary>
        /// <param name="featureCollectionJson"></param>
        /// <param name="importLogFilePath"></param>
        /// <returns></returns>
        private async Task<ImportAggregateResult> MergeFeatureCollectionWithImportLogFile(
                string featureCollectionJson,
                string importLogFilePath
                )
        {
            // The merge runs on a separately started task. Both files are deleted only after it
            // returns; if it throws, the await rethrows and neither file is deleted.
            Task<ImportAggregateResult> task = new(() =>
            {
                return ImportLogWorker.merge(featureCollectionJson, importLogFilePath);
            });
            task.Start();
            await Task.WhenAll(task);
            // delete the JSON file
            await FileHelper.Delete(featureCollectionJson);
            await FileHelper.Delete(importLogFilePath);
            return task.Result;
        }


        /// <summary>
        /// Returns the first field whose ExportName equals the alias exactly and case-sensitively,
        /// or throws naming the dataset.
        /// </summary>
        private KField GetExternalIdField(KDataset dataset, string externalIdFieldAlias)
        {
            foreach (KField field in dataset.Fields)
            {
                if (field.ExportName == externalIdFieldAlias)
                {
                    return field;
                }
            }
            throw new Exception($"Unique Id field '{externalIdFieldAlias}' does not exist in dataset '{dataset.Alias}'");
        }
        /// <summary>
        /// Example: a requested list ["name", "name"] yields the same field twice, while an empty
        /// request yields an empty list without throwing.
        /// </summary>
        private List<KField> GetUpdateFields(KDataset dataset, IEnumerable<string> fieldsToUpdate)
        {
            List<KField> result = new List<KField>();
            // update fields
            foreach (string fieldToUpdate in fieldsToUpdate)
            {
                bool fieldFound = false;
                foreach (KField field in dataset.Fields)
                {
                    if (field.ExportName == fieldToUpdate)
                    {
                        result.Add(field);
                        fieldFound = true;
                        break; // get out of foreach loop
                    }
                }
                if (!fieldFound)
                {
                    throw new Exception($"Field '{fieldToUpdate}' does not exist in dataset '{dataset.Alias}'");
                }
            }
            return result;
        }
        /// <summary>
        /// generates:
        /// a list of compatible fields
        /// a list of fields that should be skipped
        /// from the imported feature type
        ///
        /// a matching field is the same type and has the same name
        /// </summary>
        /// <param name="importFeatureType"></param>
        /// <param name="destinationDataset"></param>
        /// <returns></returns>
        private static Tuple<List<KField>, List<KField>> CompareFields(FeatureType importFeatureType, KDataset destinationDataset)
        {
            // Fills empty export names with the field Id before matching, so a field without an
            // export name can still be matched by its Id. This changes the dataset's own field
            // entries.
            for (var i = 0; i < destinationDataset.Fields.Count(); i++)
            {
                if (string.IsNullOrEmpty(destinationDataset.Fields[i].ExportName))
                {
                    destinationDataset.Fields[i].ExportName = destinationDataset.Fields[i].Id;
                }
            }

            List<KField> compatibleFields = new List<KField>();
            List<KField> skippedFields = new List<KField>();
            // The loop runs over the file's fields, so the matched list follows file order and
            // each file field takes the first destination field with the same name and a
            // convertible type.
            for (int i = 0; i < importFeatureType.Fields.Count; i++)
            {
                bool matchFound = false;
                Field ogrField = importFeatureType.Fields[i];
                // The GDAL type is mapped once per file field, and the mapped value is the input
                // side of CanConvertDataType.
                string ftField_type = OgrTypeToJSONType(ogrField.DataType);
                // do not compare lorledex fields
                if (!ogrField.FieldName.StartsWith("_"))
                {
                    for (int j = 0; j < destinationDataset.Fields.Count; j++)
                    {
                        KField profileField = destinationDataset.Fields[j];
                        if (ogrField.FieldName.Equals(profileField.ExportName) && ImportWorker.CanConvertDataType(ftField_type, profileField.DataType))
                        {
                            matchFound = true;
                            compatibleFields.Add(profileField);
                            break;
                        }
                    }
                    if (!matchFound)
                    {
                        skippedFields.Add(new KField(ogrField));
                    }
                }
            }
            return new Tuple<List<KField>, List<KField>>(compatibleFields, skippedFields);
        }
        /// <summary>
        /// converts a type as defined in GDAL https://gdal.org/drivers/vector/geojson.html#geojson to a type as defined in Dataset.Fields
        /// </summary>
        /// <param name="ogrType">ogr type</param>
        /// <returns></returns>
        private static string OgrTypeToJSONType(string ogrType)
        {
            // Lower-casing makes the match case-insensitive, so "Integer" and "INT" map the same
            // way. Any type not listed falls back to Text.
            switch (ogrType.ToLower())
            {
                case "int":
                    return FieldDataTypes.Integer;
                case "integer":
                    return FieldDataTypes.Integer;
                case "string":
                    return FieldDataTypes.Text;
                case "number":
                    return FieldDataTypes.Number;
                case "real":
                    return FieldDataTypes.Number;
                case "date":
                    return FieldDataTypes.Date;
                case "datetime":
                    return FieldDataTypes.DateTime;
                case "time":
                    return FieldDataTypes.Time;
                case "boolean":
                    return FieldDataTypes.Boolean;
                default:
                    return FieldDataTypes.Text;
            }
        }
        /// <summary>
        /// A lookup table: the outer switch is the file type and the inner one is the destination
        /// type, both lower-cased. Examples: ("Number", "int") is true, ("text", "number") is
        /// false, ("time", "date") is false. Any destination type not named for an input returns
        /// false, and "virtual" and "array" inputs never match.
        /// </summary>
        private static bool CanConvertDataType(string inputType, string outputType)
        {
            switch (inputType.ToLower())
            {
                case "int":
                    switch (outputType.ToLower())
                    {
                        case "int": return true;
                        case "text": return true;
                        case "number": return true;
                        case "date": return false;
                        case "datetime": return false;
                        case "time": return false;
                        case "boolean": return true;
                        default: return false;
                    }
                case "text":
                    switch (outputType.ToLower())
                    {
                        case "int": return false;
                        case "text": return true;
                        case "number": return false;
                        case "date": return false;
                        case "datetime": return false;
                        case "time": return false;
                        case "boolean": return true;
                        default: return false;
                    }
                case "number":
                    switch (outputType.ToLower())
                    {
                        case "int": return true;
                        case "text": return true;
                        case "number": return true;
                        case "date": return false;
                        case "datetime": return false;
                        case "time": return false;
                        case "boolean": return true;
                        default: return false;
                    }
                case "date":
                    switch (outputType.ToLower())
                    {
                        case "int": return false;
                        case "text": return true;
                        case "number": return false;
                        case "date": return true;
                        case "datetime": return true;
                        case "time": return false;
                        default: return false;
                    }
                case "datetime":
                    switch (outputType.ToLower())
                    {
                        case "int": return false;
                        case "text": return true;
                        case "number": return false;
                        case "date": return true;
                        case "datetime": return true;
                        case "time": return true;
                        default: return false;
                    }
                case "time":
                    switch (outputType.ToLower())
                    {
                        case "text": return true;
                        case "time": return true;
                        default: return false;
                    }
                case "boolean":
                    switch (outputType.ToLower())
                    {
                        case "int": return false;
                        case "text": return true;
                        case "number": return false;
                        case "boolean": return true;
                        default: return false;
                    }
                case "virtual":
                    return false; // virtual field is excluded
                case "array":
                    return false; // geoJSON array are excluded

                default:
                    return false;
            }
        }
        private string GenerateTempFeatureCollectionPath()
        {
            string actionLogDirectory = PathHelper.TemporaryFolder;
            if (!System.IO.Directory.Exists(actionLogDirectory))
            {
                System.IO.Directory.CreateDirectory(actionLogDirectory);
            }
            // Each call yields a new Guid, so every prepare step writes to a fresh file rather
            // than overwriting its input.
            return System.IO.Path.Combine(actionLogDirectory, $"feature-collection_{Guid.NewGuid().ToString()}.json");
        }
        /// <summary>
        /// Loads every query in the environment, corrects the dataset's field indices against them,
        /// then applies each cascade-update integrity rule. If any rule reports failure, the
        /// collected messages are returned and the feature type is not saved. Otherwise the feature
        /// type is saved and the service's own result is returned. Faulted steps throw.
        /// </summary>
        private async Task<SaveResult> UpdateForm(string envId, KDataset profileItem)
        {
            SaveResult result = new SaveResult() { Success = true };
            try
            {
                // 0. Load all queries
                List<Query> queries = new List<Query>();
                var queryResponse = this._queryDataService.GetQueries(envId);
                await Task.WhenAll(queryResponse);
                if (queryResponse.Status == TaskStatus.RanToCompletion)
                {
                    queries = queryResponse.Result;
                }
                else if (queryResponse.Status == TaskStatus.Faulted)
                {
                    throw queryResponse.Exception;
                }

                // 1. Correct Fields index in query
                profileItem.correctFieldsIndicesForAllQueries(queries.ToArray());

                // 2. Cascade changes to related items
                for (int i = 0; i < this._integrityRules.Count; i++)
                {
                    IReferentialIntegrity rule = _integrityRules[i];
                    // Only the update rules run: the form is updated, not deleted.
                    if (rule.Action == ReferentialAction.CascadeUpdate)
                    {
                        // Both rule calls take null as the first argument and the dataset as the
                        // second, with the same environment id.
                        var relatedItemsResult = rule.GetRelatedItems(null, profileItem, envId);
                        await Task.WhenAll(relatedItemsResult);
                        if (relatedItemsResult.Status == TaskStatus.RanToCompletion)
                        {
                            var cascadeResult = rule.Cascade(null, profileItem, relatedItemsResult.Result, envId);
                            await Task.WhenAll(cascadeResult);
                            if (cascadeResult.Status == TaskStatus.RanToCompletion)
                            {
                                if (!cascadeResult.Result.Success)
                                {
                                    // Failures accumulate and the remaining rules still run.
                                    // Because Message starts as null, two failing rules with
                                    // messages "A" and "B" leave "A\nB\n".
                                    result.Success = false;
                                    result.Message = result.Message + cascadeResult.Result.Message + "\n";
                                }
                            }
                            else if (cascadeResult.Status == TaskStatus.Faulted)
                            {
                                throw cascadeResult.Exception;
                            }
                        }
                        else if (relatedItemsResult.Status == TaskStatus.Faulted)
                        {
                            throw relatedItemsResult.Exception;
                        }
                    }
                }

                // Any rule failure stops the import here, before the feature type is saved.
                if (!result.Success)
                {
                    return result;
                }

                // 3. Save FeatureType
                FeatureType associateFeatureType = profileItem.GetAssociatedObject();
                var response = this._featureCollectionDataService.UpdateFeatureType(envId, associateFeatureType);
                await Task.WhenAll(response);
                if (response.Status == TaskStatus.RanToCompletion)
                {
                    // This is the service's result as returned, which may itself report Success
                    // false.
                    return response.Result;
                }
                else if (response.Status == TaskStatus.Faulted)
                {
                    throw response.Exception;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// The first argument receives the environment id from Import. Records are replicated in
        /// Create mode and linked to the first link rule's Id. An empty path skips the service and
        /// returns Success false.
        /// </summary>
        private async Task<SaveResult> ReplicateAndLinkFeatureCollection(string accountId, string featureCollectionJson, FeatureType featureType)
        {
            SaveResult result = new SaveResult() { Success = false };

            if (!string.IsNullOrEmpty(featureCollectionJson))
            {
                var response = _featureCollectionDataService.ReplicateAndLinkFeatureCollection(accountId, featureType, featureCollectionJson, ReplicationMode.Create, featureType.LinkRules[0].Id);
                try
                {
                    await Task.WhenAll(response);
                    if (response.Status == TaskStatus.RanToCompletion)
                    {
                        return response.Result;
                    }
                    else if (response.Status == TaskStatus.Faulted)
                    {
                        throw response.Exception;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return result;
        }
        /// <summary>
        /// Same as the linked variant, but without a link target. The faulted branch rethrows the
        /// service's exception.
        /// </summary>
        private async Task<SaveResult> ReplicateFeatureCollection(string accountId, string featureCollectionJson, FeatureType featureType)
        {
            SaveResult result = new SaveResult() { Success = false };

            if (!string.IsNullOrEmpty(featureCollectionJson))
            {
                var response = _featureCollectionDataService.ReplicateFeatureCollection(accountId, featureType, featureCollectionJson, ReplicationMode.Create);
                try
                {
                    await Task.WhenAll(response);
                    if (response.Status == TaskStatus.RanToCompletion)
                    {
                        return response.Result;
                    }
                    else if (response.Status == TaskStatus.Faulted)
                    {
                        throw response.Exception;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return result;
        }
    }
}
