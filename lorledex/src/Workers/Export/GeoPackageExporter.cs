/*
 * Exports one dataset from an environment to a GeoPackage file. Run saves the environment and
 * awaits the export worker's pre-conversion checks, then hands over to ExportFile. ExportFile
 * builds the target path and export options from configuration and asks the export worker for
 * working data. The GeoPackage file worker writes the main working file to that path and, when
 * enabled, each photo, document and signature working file. Outcomes are logged and the temporary
 * export folder is deleted. Run's two field assignments must happen before ExportFile, which reads
 * both.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export
{
    public class GeoPackageExporter : IExporter
    {
        #region **** VARIABLES ****

        /// <summary>
        /// Output format used to build the file path, to drive ExportDataset and to answer
        /// FileType.
        /// </summary>
        private const ImportExportFileType _fileType = ImportExportFileType.GeoPackage;

        /// <summary>
        /// Set by Run; EnvironmentId exposes its Id and stays null until Run is called.
        /// </summary>
        private LorledexEnvironment _environment;
        /// <summary>
        /// Result of the pre-conversion checks, consumed by ExportFile for the dataset item, its
        /// alias and the options' PreExportDetails.
        /// </summary>
        private PreExportResult _preExportResult;

        #region Dependency Injection

        private readonly ILogger<GeoPackageExporter> _logger;
        private readonly IExportWorker _exportWorker;
        private readonly IGeoPackageFileWorker _fileWorker;
        private readonly FileExportSettings _options;
        /// <summary>
        /// General settings whose File value decides the target path; the object is also passed
        /// whole to ExportDataset.
        /// </summary>
        private readonly LorledexSettings _settings;

        #endregion
        #endregion



        #region **** PROPS ****

        public ImportExportFileType FileType => _fileType;

        public string? EnvironmentId => _environment?.Id;

        #endregion

        #region **** CONSTRUCTOR ****

        public GeoPackageExporter(ILogger<GeoPackageExporter> logger,
            IExportWorker exportWorker,
            IGeoPackageFileWorker fileWorker,
            IOptions<FileExportSettings> options,
            IOptions<LorledexSettings> settings)
        {
            // No fallback is applied, so the log calls below assume a logger was injected.
            _logger = logger;
            _exportWorker = exportWorker;
            _fileWorker = fileWorker;
            _options = options.Value;
            _settings = settings.Value;
        }

        #endregion



        #region **** PUBLIC METHODS ****

        /// <summary>
        /// Run process to export file
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        public async Task Run(LorledexEnvironment env)
        {
            // Stored before anything else, because ExportFile reads the environment back through
            // EnvironmentId.
            _environment = env;

            // Completed before ExportFile, which relies on _preExportResult.Item being set.
            _preExportResult = await _exportWorker.DoPreConversionChecks(_environment, _options);

            await ExportFile();

            return;
        }

        #endregion



        #region **** PROCESSES ****

        /// <summary>
        /// Runs process to create file
        /// </summary>
        /// <returns></returns>
        private async Task ExportFile()
        {
            // This path is shared by ExportDataset and SaveFile, keeping the worker and the writer
            // on the same GeoPackage file.
            var fullPath = PathHelper.InitExportFile(_fileType, _settings.File);

            // A temporary folder is created for this run only and deleted when ExportFile finishes
            // normally.
            var exportDetails = new ExportOptions
            {
                SavePhotos = _options.Photos,
                ExcludePhotoFooter = _options.ExcludePhotoFooter,
                SaveDocuments = _options.Documents,
                ExcludeSystemFields = _options.ExcludeSysFields,
                ExportListOption = _options.ListValue,
                ExportTempFolder = await PathHelper.InitExportFolderAsync(),
                PreExportDetails = _preExportResult
            };


            var result = await _exportWorker.ExportDataset(_fileType,
                fullPath,
                EnvironmentId!,
                _preExportResult.Item!,
                exportDetails,
                true,
                _settings);

            // A failed call or an unexpected ReturnedValue type skips the save and logs only the
            // worker's message.
            if (result.Success && result.ReturnedValue is DatasetExportSettings datasetExportResult)
            {
                var exportResult = datasetExportResult.ExportResult;
                // Writes the worker's working file into the GeoPackage at fullPath, using the
                // included lists and transformation options.
                var transformResult = await _fileWorker.SaveFile(exportResult!.WorkingFile,
                    fullPath,
                    exportResult.IncludeLists.ToArray(),
                    exportResult.TransformationOptions);

                if (transformResult.Success)
                {
                    // Attachment files follow only after the main file saved. Signature saving
                    // lives in the same method, so it also needs photos or documents enabled.
                    if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                    {
                        await SaveTransformResults(exportResult, exportResult.ArrayPropertyResults);
                    }

                    // Uses the dataset item's alias; this exporter has no query-specific message.
                    _logger.LogInformation("Successfully saved dataset '{0}' to '{1}'", _preExportResult!.Item!.Alias, fullPath);

                    // Photo, document and signature failures from the export worker become
                    // warnings and do not mark the export as failed.
                    if (datasetExportResult.PhotoResult != null && !datasetExportResult.PhotoResult.Success)
                    {
                        _logger.LogWarning("Photos: " + datasetExportResult.PhotoResult.Message);
                    }

                    if (datasetExportResult.DocumentResult != null && !datasetExportResult.DocumentResult.Success)
                    {
                        _logger.LogWarning("Documents: " + datasetExportResult.DocumentResult.Message);
                    }

                    if (datasetExportResult.SignatureResult != null && !datasetExportResult.SignatureResult.Success)
                    {
                        _logger.LogWarning("Signatures: " + datasetExportResult.SignatureResult.Message);
                    }
                }
                else
                {
                    // The result message takes priority over the exception message; with neither,
                    // the failure goes unlogged.
                    if (!string.IsNullOrEmpty(transformResult.Message)) _logger.LogError(transformResult.Message);
                    else if (transformResult.Error != null) _logger.LogError(transformResult.Error.Message);
                }
            }
            else
            {
                _logger.LogError(result.Message);
            }

            //Clean up export folders
            if (Directory.Exists(exportDetails.ExportTempFolder))
            {
                // Deletes the temporary folder and its contents after success or a logged failure.
                // An exception thrown above bypasses this step.
                Directory.Delete(exportDetails.ExportTempFolder, true);
            }

            return;
        }

        /// <summary>
        /// Save photo and document files generated by GDAL transform to output destination
        /// </summary>
        /// <param name="exportResult"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        private async Task SaveTransformResults(ExportResult exportResult, IEnumerable<ArrayPropertyResult> fields)
        {
            //Photo
            foreach (var photoFieldExportResult in exportResult.PhotoExports)
            {
                // Looks up the working file by PropertyName and takes the first match. A missing
                // match throws ArgumentNullException and halts the remaining saves.
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                // Only source and destination matter for attachments; list and transformation
                // arguments are null, and the result is recorded on the export entry.
                photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, photoFieldExportResult.FileName!, null!, null!);
            }

            //Document
            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                // Same lookup and save as for photos, for document fields.
                documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, documentFieldExportResult.FileName!, null!, null!);
            }

            //Signature
            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                // Same lookup and save, for signature fields.
                signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, signatureFieldExportResult.FileName!, null!, null!);
            }
        }
        #endregion
    }
}
