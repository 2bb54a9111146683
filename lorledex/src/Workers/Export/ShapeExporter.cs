/*
 * Exports one dataset of an environment to a shapefile. Run stores the environment and runs the
 * export worker's pre-conversion checks, then ExportFile builds the export options and asks the
 * export worker to produce the dataset. It hands the resulting working file to the shape file
 * worker, which writes the target file. When photos or documents are requested, the per-field
 * working files for photos, documents and signatures are also saved. Run must come first, because
 * ExportFile reads the environment and pre-export result that Run stores in fields.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.api.Helpers;
using lorledex.entities;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export
{
    public class ShapeExporter(ILogger<ShapeExporter> logger, IExportWorker exportWorker, IShapeFileWorker fileWorker, IOptions<FileExportSettings> options, IOptions<LorledexSettings> settings) : IExporter
    {
        #region Private

        /// <summary>
        /// Passed to the path helper and export worker calls; FileType exposes the same enum value.
        /// </summary>
        private const ImportExportFileType _fileType = ImportExportFileType.ShapeFile;
        /// <summary>
        /// Instance state set by Run and read by ExportFile and EnvironmentId, so each exporter
        /// holds only the most recent environment.
        /// </summary>
        private LorledexEnvironment _environment;
        private PreExportResult _preExportResult;
        private readonly ILogger<ShapeExporter> _logger = logger;
        private readonly IExportWorker _exportWorker = exportWorker;
        private readonly IShapeFileWorker _fileWorker = fileWorker;
        private readonly FileExportSettings _options = options.Value;
        private readonly LorledexSettings _settings = settings.Value;

        #endregion Private

        #region Public

        public ImportExportFileType FileType => ImportExportFileType.ShapeFile;
        /// <summary>
        /// Null until Run has been called.
        /// </summary>
        public string EnvironmentId => _environment is null ? null : _environment.Id;

        #endregion Public

        #region Methods

        public async Task Run(LorledexEnvironment env)
        {
            _environment = env;

            // Must finish before ExportFile, whose dataset item and PreExportDetails both come
            // from this result.
            _preExportResult = await _exportWorker.DoPreConversionChecks(_environment, _options);
            await ExportFile();
        }

        private async Task ExportFile()
        {
            var fullFilename = PathHelper.InitExportFile(_fileType, _settings.File);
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

            // Depends on EnvironmentId and _preExportResult.Item, both set by Run.
            var exportResponse = await _exportWorker.ExportDataset(_fileType, fullFilename, EnvironmentId, _preExportResult.Item, exportDetails, true, _settings);

            // A successful response whose ReturnedValue is not a DatasetExportSettings also takes
            // the else branch and logs exportResponse.Message.
            if (exportResponse.Success && exportResponse.ReturnedValue is DatasetExportSettings exportSettings)
            {
                var result = exportSettings.ExportResult;
                // The spread copies IncludeLists into a new collection of the parameter's type.
                var transformResult = await _fileWorker.SaveFile(result.WorkingFile, fullFilename, exportDetails.AllowedGeometryTypes, [.. result.IncludeLists], result.TransformationOptions);

                if (transformResult.Success)
                {
                    // Signature files are saved in this pass too, although they have no flag of
                    // their own, so they are skipped when photos and documents are both off.
                    if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                    {
                        await SaveTransformResults(result, result.ArrayPropertyResults, exportDetails.AllowedGeometryTypes);
                    }

                    // Reached only if the side-file saves above did not throw.
                    _logger.LogInformation($"Successfully saved dataset '{_preExportResult.Item.Alias}' to '{fullFilename}'");

                    // A failed photo, document or signature result is only logged as a warning;
                    // the main file still counts as saved.
                    if (exportSettings.PhotoResult is not null && !exportSettings.PhotoResult.Success)
                    {
                        _logger.LogWarning("Photos: " + exportSettings.PhotoResult.Message);
                    }
                    if (exportSettings.DocumentResult is not null && !exportSettings.DocumentResult.Success)
                    {
                        _logger.LogWarning("Documents: " + exportSettings.DocumentResult.Message);
                    }
                    if (exportSettings.SignatureResult is not null && !exportSettings.SignatureResult.Success)
                    {
                        _logger.LogWarning("Signatures: " + exportSettings.SignatureResult.Message);
                    }
                }
                else
                {
                    // Message is preferred over Error; if both are empty, nothing is logged.
                    if (!string.IsNullOrEmpty(transformResult.Message))
                        _logger.LogError(transformResult.Message);
                    else if (transformResult.Error is not null)
                        _logger.LogError(transformResult.Error.Message);
                }
            }
            else
            {
                _logger.LogError(exportResponse.Message);
            }

            // Cleanup runs after both success and logged failure, but not when an exception
            // escapes the code above.
            if (Directory.Exists(exportDetails.ExportTempFolder))
                Directory.Delete(exportDetails.ExportTempFolder, true);
        }

        /// <summary>
        /// Pairs each photo, document and signature export with the ArrayPropertyResult whose
        /// PropertyName matches, taking the first match, and writes its working file to the
        /// export's FileName. Saves run one after another, and each outcome is stored on the
        /// export's TransformResult without being checked here. A missing field throws and stops
        /// the remaining saves.
        /// </summary>
        private async Task SaveTransformResults(ExportResult exportResult, IEnumerable<ArrayPropertyResult> fields, List<string> allowedGeometryTypes)
        {
            foreach (var photoFieldExportResult in exportResult.PhotoExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, photoFieldExportResult.FileName, allowedGeometryTypes);
            }

            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, documentFieldExportResult.FileName, allowedGeometryTypes);
            }

            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, signatureFieldExportResult.FileName, allowedGeometryTypes);
            }
        }

        #endregion Methods
    }
}
