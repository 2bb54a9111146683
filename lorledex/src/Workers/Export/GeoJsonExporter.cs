/*
 * Exports one dataset from an environment to a GeoJSON file. Run records the environment, awaits
 * the export worker's pre-conversion checks, and then calls ExportFile. ExportFile derives the
 * target path and an ExportOptions from configuration and lets the export worker produce working
 * data. The GeoJSON file worker writes the main working file to the target path, then any
 * per-field photo, document and signature files. Results are logged and the temporary folder for
 * the run is removed. The two fields written by Run are the only input ExportFile has, so calling
 * order is fixed.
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
    public class GeoJsonExporter : IExporter
    {
        #region **** VARIABLES ****

        /// <summary>
        /// Output format used for the target path, for the ExportDataset call and for FileType.
        /// </summary>
        private const ImportExportFileType _fileType = ImportExportFileType.GeoJSON;

        /// <summary>
        /// Holds the environment given to Run; EnvironmentId reads its Id and is null before the
        /// first Run.
        /// </summary>
        private LorledexEnvironment _environment;
        /// <summary>
        /// Pre-conversion result for the current run, read by ExportFile for the dataset item, its
        /// alias and PreExportDetails.
        /// </summary>
        private PreExportResult _preExportResult;

        #region Dependency Injection

        private readonly ILogger<GeoJsonExporter> _logger;
        private readonly IExportWorker _exportWorker;
        private readonly IGeoJsonFileWorker _fileWorker;
        private readonly FileExportSettings _options;
        /// <summary>
        /// General settings; its File value feeds the target path and the whole object is passed to
        /// ExportDataset.
        /// </summary>
        private readonly LorledexSettings _settings;

        #endregion
        #endregion



        #region **** PROPS ****

        public ImportExportFileType FileType => _fileType;

        public string? EnvironmentId => _environment?.Id;

        #endregion

        #region **** CONSTRUCTOR ****

        public GeoJsonExporter(ILogger<GeoJsonExporter> logger,
            IExportWorker exportWorker,
            IGeoJsonFileWorker fileWorker,
            IOptions<FileExportSettings> options,
            IOptions<LorledexSettings> settings)
        {
            // The injected logger is used as given; every log call below relies on it being
            // non-null.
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
            // Must precede ExportFile, whose EnvironmentId argument comes from this field.
            _environment = env;

            // The checks must finish before ExportFile, which dereferences the result's Item
            // without a null check.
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
            // The same path goes to ExportDataset and to SaveFile, so both work on one GeoJSON
            // target.
            var fullPath = PathHelper.InitExportFile(_fileType, _settings.File);

            // ExportTempFolder is created fresh per run; the cleanup at the end of ExportFile
            // deletes it.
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


            // Continues only when the call succeeded and returned DatasetExportSettings; otherwise
            // the worker's message is logged as an error.
            if (result.Success && result.ReturnedValue is DatasetExportSettings datasetExportResult)
            {
                var exportResult = datasetExportResult.ExportResult;
                // Saves the working file to fullPath, limited to the included lists and shaped by
                // the transformation options from the export result.
                var geoJsonResult = await _fileWorker.SaveFile(exportResult!.WorkingFile,
                    fullPath,
                    exportResult.IncludeLists.ToArray(),
                    exportResult.TransformationOptions);

                if (geoJsonResult.Success)
                {
                    // Runs only after the main file saved. Signatures are handled inside the same
                    // call, so they depend on the photo or document switch as well.
                    if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                    {
                        await SaveTransformResults(exportResult, exportResult.ArrayPropertyResults);
                    }

                    // Always names the dataset item's alias; there is no separate message for
                    // queries here.
                    _logger.LogInformation("Successfully saved dataset '{0}' to '{1}'", _preExportResult!.Item!.Alias, fullPath);

                    // Attachment failures reported by the export worker are only warnings; the
                    // export still counts as saved.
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
                    // Logs the result message if it is set, otherwise the exception message; if
                    // neither is present, nothing is logged.
                    if (!string.IsNullOrEmpty(geoJsonResult.Message)) _logger.LogError(geoJsonResult.Message);
                    else if (geoJsonResult.Error != null) _logger.LogError(geoJsonResult.Error.Message);
                }
            }
            else
            {
                _logger.LogError(result.Message);
            }

            //Clean up export folders
            if (Directory.Exists(exportDetails.ExportTempFolder))
            {
                // Recursive removal of the run's temporary folder, reached on success and on
                // logged failure but skipped if an exception propagates earlier.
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
                // Finds the working file for this photo export by PropertyName. When no field
                // matches, the ArgumentNullException aborts this and all later saves.
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                // Attachment saves pass null for the list and transformation arguments; each
                // result is kept on its export entry, not inspected here.
                photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, photoFieldExportResult.FileName!, null!, null!);
            }

            //Document
            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                // Mirrors the photo loop for document fields.
                documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, documentFieldExportResult.FileName!, null!, null!);
            }

            //Signature
            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                // Mirrors the photo loop for signature fields.
                signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, signatureFieldExportResult.FileName!, null!, null!);
            }
        }
        #endregion
    }
}
