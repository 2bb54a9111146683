/*
 * Exports one environment's dataset to a KML file. Run stores the environment, gets a pre-export
 * check result from the export worker, and then calls ExportFile. ExportFile builds the export
 * options, has the export worker produce working files, and passes them to the KML file worker to
 * write the target file. When photos or documents are requested, SaveTransformResults writes each
 * photo, document and signature working file and records each outcome on its entry. Unsuccessful
 * results are logged rather than thrown, and the temporary export folder is removed at the end if
 * it exists.
 */
using CommandLine;
using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.helper;
using lorledex.inout.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Export;

public class KmlExporter : IExporter
{
    private const ImportExportFileType _fileType = ImportExportFileType.Kml;
    /// <summary>
    /// Both fields are set on each Run call and read by ExportFile, so a later Run overwrites them.
    /// </summary>
    private LorledexEnvironment _environment;
    private PreExportResult _preExportResult;
    private readonly ILogger<KmlExporter> _logger;
    private readonly IExportWorker _exportWorker;
    private readonly IKmlFileWorker _fileWorker;
    private readonly FileExportSettings _options;
    private readonly LorledexSettings _settings;
    public ImportExportFileType FileType => _fileType;
    /// <summary>
    /// Stays null until Run has assigned an environment.
    /// </summary>
    public string EnvironmentId => _environment?.Id;

    public KmlExporter(ILogger<KmlExporter> logger, IExportWorker exportWorker, IKmlFileWorker fileWorker, IOptions<FileExportSettings> options, IOptions<LorledexSettings> settings)
    {
        _logger = logger;
        _exportWorker = exportWorker;
        _fileWorker = fileWorker;
        _options = options.Value;
        _settings = settings.Value;
    }

    public async Task Run(LorledexEnvironment env)
    {
        _environment = env;

        // This result supplies the dataset item that is exported and named in the success log. It
        // is also carried inside the export options.
        _preExportResult = await _exportWorker.DoPreConversionChecks(_environment, _options);

        await ExportFile();
    }

    private async Task ExportFile()
    {
        // The target path comes from the file type and the configured file setting.
        string exportFilePath = PathHelper.InitExportFile(_fileType, _settings.File);
        ExportOptions exportDetails = new()
        {
            SavePhotos = _options.Photos,
            ExcludePhotoFooter = _options.ExcludePhotoFooter,
            SaveDocuments = _options.Documents,
            ExcludeSystemFields = _options.ExcludeSysFields,
            ExportListOption = _options.ListValue,
            ExportTempFolder = await PathHelper.InitExportFolderAsync(),
            PreExportDetails = _preExportResult
        };
        var exportResult = await _exportWorker.ExportDataset(_fileType, exportFilePath, EnvironmentId, _preExportResult.Item, exportDetails, true, _settings);

        // Success alone is not enough: the returned value must also be a DatasetExportSettings, or
        // the generic error branch logs the message.
        if (exportResult.Success && exportResult.ReturnedValue is DatasetExportSettings datasetExportResult)
        {
            ExportResult export = datasetExportResult.ExportResult;
            // The include lists are copied into a new collection with a spread before being handed
            // to the KML writer.
            var result = await _fileWorker.SaveFile(export.WorkingFile, exportFilePath, [.. export.IncludeLists], export.TransformationOptions);

            if (result.Success)
            {
                // Signature files are written in the same call, so they are saved only when photos
                // or documents are enabled.
                if (exportDetails.SavePhotos || exportDetails.SaveDocuments)
                {
                    await SaveTransformResults(export, export.ArrayPropertyResults);
                }

                _logger.LogInformation("Successfully saved dataset '{dataset}' to '{file}'", _preExportResult.Item.Alias, exportFilePath);

                // At this point the main file is already saved, so failed attachment results are
                // reported only as warnings. A null result produces no warning.
                if (datasetExportResult.PhotoResult != null && !datasetExportResult.PhotoResult.Success)
                {
                    _logger.LogWarning("Photos: {errMsg}", datasetExportResult.PhotoResult.Message);
                }
                if (datasetExportResult.DocumentResult != null && !datasetExportResult.DocumentResult.Success)
                {
                    _logger.LogWarning("Documents: {errMsg}", datasetExportResult.DocumentResult.Message);
                }
                if (datasetExportResult.SignatureResult != null && !datasetExportResult.SignatureResult.Success)
                {
                    _logger.LogWarning("Signatures: {errMsg}", datasetExportResult.SignatureResult.Message);
                }
            }
            else if (!string.IsNullOrEmpty(result.Message))
            {
                _logger.LogError("{message}", result.Message);
            }
            else if (result.Error != null)
            {
                _logger.LogError("{error}", result.Error.Message);
            }
        }
        else
        {
            _logger.LogError("{msg}", exportResult.Message);
        }

        // The temp folder is deleted recursively after both the success path and the failure path.
        if (Directory.Exists(exportDetails.ExportTempFolder))
        {
            Directory.Delete(exportDetails.ExportTempFolder, true);
        }
    }

    private async Task SaveTransformResults(ExportResult exportResult, IEnumerable<ArrayPropertyResult> fields)
    {
        // Each entry is paired with the first array property result that has the same property
        // name, and that result's working file is saved. If no match is found, an
        // ArgumentNullException stops the remaining saves and propagates out of ExportFile.
        foreach (var photoFieldExportResult in exportResult.PhotoExports)
        {
            var field = fields.FirstOrDefault(item => item.PropertyName == photoFieldExportResult.PropertyName)
                ?? throw new ArgumentNullException("Field not found for property: " + photoFieldExportResult.PropertyName);

            // The save result is stored on the entry itself and is not checked here.
            photoFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, photoFieldExportResult.FileName);
        }

        foreach (var documentFieldExportResult in exportResult.DocumentExports)
        {
            var field = fields.FirstOrDefault(item => item.PropertyName == documentFieldExportResult.PropertyName)
                ?? throw new ArgumentNullException("Field not found for property: " + documentFieldExportResult.PropertyName);

            documentFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, documentFieldExportResult.FileName);
        }

        foreach (var signatureFieldExportResult in exportResult.SignatureExports)
        {
            var field = fields.FirstOrDefault(item => item.PropertyName == signatureFieldExportResult.PropertyName)
                ?? throw new ArgumentNullException("Field not found for property: " + signatureFieldExportResult.PropertyName);

            signatureFieldExportResult.TransformResult = await _fileWorker.SaveFile(field.WorkingFile, signatureFieldExportResult.FileName);
        }
    }
}
