using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export
{
    /// <summary>
    /// Exports one environment's dataset to a MapInfo TAB file, named as MapInfo allows. Run
    /// stores state in fields, so one instance should not run two exports at the same time.
    /// </summary>
    public class TabExporter(ILogger<TabExporter> logger, IExportWorker exportWorker, ITabFileWorker fileWorker, IOptions<FileExportSettings> options, IOptions<LorledexSettings> settings) : IExporter
    {
        #region Private

        private const ImportExportFileType _fileType = ImportExportFileType.MapInfoTab;
        private LorledexEnvironment _environment;
        private PreExportResult _preExportResult;
        private readonly ILogger<TabExporter> _logger = logger;
        private readonly IExportWorker _exportWorker = exportWorker;
        private readonly ITabFileWorker _fileWorker = fileWorker;
        private readonly FileExportSettings _options = options.Value;
        private readonly LorledexSettings _settings = settings.Value;

        #endregion Private

        #region Public

        public ImportExportFileType FileType => _fileType;
        /// <summary>
        /// Null until Run is called.
        /// </summary>
        public string EnvironmentId => _environment is null ? null : _environment.Id;

        #endregion Public

        #region Methods

        public async Task Run(LorledexEnvironment env)
        {
            _environment = env;
            // The pre-check result must exist before ExportFile runs, since ExportFile reads its
            // Item and passes it on.
            _preExportResult = await _exportWorker.DoPreConversionChecks(_environment, _options);
            await ExportFile();
        }

        private async Task ExportFile()
        {
            var exportFile = PathHelper.InitExportFile(_fileType, _settings.File);
            // Only the file name is sanitised; the directory from InitExportFile is kept as it is.
            var fullFilename = Path.Combine(Path.GetDirectoryName(exportFile), FileHelper.SanitizeMapInfoFileName(exportFile));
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

            var exportResponse = await _exportWorker.ExportDataset(_fileType, fullFilename, EnvironmentId, _preExportResult.Item, exportDetails, true, _settings);

            // An unsuccessful response, or a returned value of another type, is logged as an error
            // and nothing is saved.
            if (exportResponse.Success && exportResponse.ReturnedValue is DatasetExportSettings exportSettings)
            {
                var result = exportSettings.ExportResult;
                var transformResult = await _fileWorker.SaveFile(result.WorkingFile, fullFilename, [.. result.IncludeLists], result.TransformationOptions);

                if (transformResult.Success)
                {
                    // Media tables are written only after the main TAB file has saved. Signatures
                    // are written only when photos or documents are exported.
                    if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                    {
                        await SaveTransformResults(result, result.ArrayPropertyResults);
                    }

                    _logger.LogInformation($"Successfully saved dataset '{_preExportResult.Item.Alias}' to '{fullFilename}'");

                    // Media failures are only warnings, because the main file is already saved.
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
                    // The result's own message is preferred; the exception message is logged only
                    // when there is no text.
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

            // The temp folder is removed on every normal return, success or failure. An exception
            // thrown earlier leaves it behind.
            if (Directory.Exists(exportDetails.ExportTempFolder))
                Directory.Delete(exportDetails.ExportTempFolder, true);
        }

        /// <summary>
        /// Writes one extra TAB file per photo, document and signature export, from the working
        /// file of the array property with the same name.
        /// </summary>
        private async Task SaveTransformResults(ExportResult exportResult, IEnumerable<ArrayPropertyResult> fields)
        {
            foreach (var photoFieldExportResult in exportResult.PhotoExports)
            {
                // A media export with no matching array property throws ArgumentNullException,
                // which skips the remaining tables and the temp folder cleanup.
                var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);
                // Passing null lists and options writes the media tables without list or
                // transformation settings.
                photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, photoFieldExportResult.FileName, null, null);
            }

            foreach (var documentFieldExportResult in exportResult.DocumentExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);
                documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, documentFieldExportResult.FileName, null, null);
            }

            foreach (var signatureFieldExportResult in exportResult.SignatureExports)
            {
                var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName) ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);
                signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, signatureFieldExportResult.FileName, null, null);
            }
        }

        #endregion Methods
    }
}
