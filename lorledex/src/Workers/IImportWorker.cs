/*
 * Contract for the steps an import of one file goes through. DoPreConversionChecks may yield
 * DatasetImportSettings, which DoPostConversionChecks then needs in non-null form, together with
 * the ImportResult and file path. Each Prepare method takes a conversion's ImportResult and
 * readies it for a plain import, a refresh of an existing dataset or a merge. Import then handles
 * a catalogue item for an account, and CreateActionLogFile, DeleteAllRecords and
 * ValidateListValues work with environment and feature type ids or collection files.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.CommandLineHelper;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.helper;
using lorledex.Workers.Import;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;



namespace lorledex.Workers
{
    public interface IImportWorker
    {
        public string WorkingFeatureCollectionPath { get; }
        public Task<DatasetImportSettings?> DoPreConversionChecks(
            lorledex.api.Entities.LorledexEnvironment env,
            FileImportSettings fileImportSettings,
            ImportAction? typeOfImport);

        public void DoPostConversionChecks(
            ImportResult payload,
            FileImportSettings fileImportSettings,
            ImportAction? typeOfImport,
            DatasetImportSettings datasetImportSettings,
            string filePath);


        /// <summary>
        /// Merges the feature collection with the import log at importLogFilePath into a new action
        /// log file, deletes both inputs and returns the new file's path.
        /// </summary>
        public Task<string> CreateActionLogFile(string featureCollectionJson, string importLogFilePath);

        public Task<IResult> Import(string accountId, ICatalogueItem item, ImportExportFileType importFileType, ImportType importType, ImportFlags importFlags);


        public Task<DeleteResult?> DeleteAllRecords(string envId, string featureTypeId);


        public Task<Dictionary<string, List<string>>?> ValidateListValues(string envId, KField[] mergeFields, string featureCollectionJsonFile);

        /// <summary>
        /// A null import result throws ArgumentNullException.
        /// </summary>
        public Task PrepareForImport(ImportResult? importResult);

        public Task PrepareForRefreshExistingDataset(ImportResult? importResult, KField[] fieldsToAppend, bool generateBbox, bool matchRecords, bool matchOnExternalId, bool link, bool linkByExternalId);
        /// <summary>
        /// Unlike PrepareForRefreshExistingDataset, merging takes only the fields to merge and the
        /// bounding-box switch, with none of the matching or linking switches.
        /// </summary>
        public Task PrepareForMerge(ImportResult? importResult, lorledex.api.Entities.KField[] fieldsToMerge, bool generateBbox);

    }
}
