/*
 * Exports one dataset from an environment to a CSV file. Run stores the environment and awaits the
 * export worker's pre-conversion checks, then ExportFile takes over. ExportFile builds the target
 * path and an ExportOptions from the configured switches, and has the export worker produce the
 * working data. The CSV file worker then writes the main working file to the target path and, if
 * enabled, the per-field photo, document and signature files. Outcomes are logged and the per-run
 * temporary folder is deleted. _environment and _preExportResult are set by Run and read by
 * ExportFile, so Run must complete its first two steps before the export starts.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export
{
    public class CsvExporter : IExporter
    {
        #region **** VARIABLES ****

        /// <summary>
        /// Fixed output format, passed to both PathHelper.InitExportFile and ExportDataset so the
        /// path and the export agree, and exposed through FileType.
        /// </summary>
        private const ImportExportFileType _fileType = ImportExportFileType.Csv;

        /// <summary>
        /// Assigned by Run and read through EnvironmentId; until Run is called it is null, and so
        /// is EnvironmentId.
        /// </summary>
        private LorledexEnvironment _environment;
        /// <summary>
        /// Outcome of the pre-conversion checks for the current run; ExportFile reads its Item for
        /// the dataset and its alias, and passes the whole object along as
        /// ExportOptions.PreExportDetails.
        /// </summary>
        private PreExportResult _preExportResult;

        #region Dependency Injection

        private readonly ILogger<CsvExporter> _logger;
        private readonly IExportWorker _exportWorker;
        private readonly ICsvFileWorker _fileWorker;
        /// <summary>
        /// Export switches (photos, photo footer, documents, system fields, list value), read once
        /// from IOptions at construction and copied into a fresh ExportOptions on each run.
        /// </summary>
        private readonly FileExportSettings _options;
        private readonly LorledexSettings _settings;

        #endregion
        #endregion



        #region **** PROPS ****

        public ImportExportFileType FileType => _fileType;

        public string? EnvironmentId => _environment?.Id;

        #endregion

        #region **** CONSTRUCTOR ****

        public CsvExporter(ILogger<CsvExporter> logger,
            IExportWorker exportWorker,
            ICsvFileWorker fileWorker,
            IOptions<FileExportSettings> options,
            IOptions<LorledexSettings> settings)
        {
            // Falls back to a logger that discards output when none is injected, so the log calls
            // below need no null checks.
            _logger = logger ?? NullLogger<CsvExporter>.Instance;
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
            // Stored first because EnvironmentId, which ExportFile passes to the export worker, is
            // derived from this field.
            _environment = env;

            // Awaited before ExportFile because ExportFile dereferences _preExportResult.Item and
            // hands it to the export worker.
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
            // One path serves both ExportDataset and the later SaveFile, so the worker and the
            // file writer target the same CSV file.
            var fullPath = PathHelper.InitExportFile(_fileType, _settings.File);

            // A new temporary folder is created for each run here and removed at the end of
            // ExportFile.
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

            // Only a successful result whose ReturnedValue is a DatasetExportSettings reaches the
            // save step; any other result just logs result.Message as an error.
            if (result.Success && result.ReturnedValue is DatasetExportSettings datasetExportResult)
            {
                var exportResult = datasetExportResult.ExportResult;
                // Writes the worker's working file to fullPath with the list names to include and
                // the transformation options; ExportResult is treated as non-null once the result
                // succeeded.
                var transformResult = await _fileWorker.SaveFile(exportResult!.WorkingFile,
                    fullPath,
                    exportResult.IncludeLists.ToArray(),
                    exportResult.TransformationOptions);

                if (transformResult.Success)
                {
                    // Per-field files are written only after the main file saved. Signature files
                    // are saved inside the same call, so they are skipped too when neither photos
                    // nor documents are enabled.
                    if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                    {
                        await SaveTransformResults(exportResult, exportResult.ArrayPropertyResults);
                    }

                    // Chooses the alias for the success message: the query's when the options
                    // report a query, otherwise the dataset item's.
                    if (exportDetails.IsQuery)
                    {
                        _logger.LogInformation("Successfully saved query '{0}' to '{1}'", exportDetails.Query.Alias, fullPath);
                    }
                    else
                    {
                        _logger.LogInformation("Successfully saved dataset '{0}' to '{1}'", _preExportResult!.Item!.Alias, fullPath);
                    }

                    // Attachment results from the export worker are treated as non-fatal. A
                    // failure is only logged as a warning and does not change the outcome of the
                    // main file.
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
                    // Prefers the result's own message and falls back to the exception's message;
                    // if both are absent, nothing is logged.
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
                // Recursive delete of the per-run folder. It runs after both success and logged
                // failures, but not when an exception escapes the steps above, for example from
                // SaveTransformResults.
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
                // Each photo export is matched to its working file by PropertyName, and the first
                // match wins. With no match an ArgumentNullException is thrown, which stops any
                // remaining saves.
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                // Only the source and destination are given; the list and transformation arguments
                // are null for attachment files. The save result is stored on the export entry
                // rather than checked here.
                photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, photoFieldExportResult.FileName!, null!, null!);
            }

            //Document
            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                // Same lookup and save as for photos, applied to document fields.
                documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, documentFieldExportResult.FileName!, null!, null!);
            }

            //Signature
            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName)
                    ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                // Same lookup and save applied to signature fields, which run only inside this
                // method.
                signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile!, signatureFieldExportResult.FileName!, null!, null!);
            }
        }
        #endregion
    }
}
