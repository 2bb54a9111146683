/*
 * Imports one layer of a GeoPackage file into a Lorledex environment. Run stores the environment
 * and runs the import worker's pre-conversion checks. It then settles on a layer name, picking one
 * itself when the file has exactly one layer. Next it reads that layer's fields, converts the
 * layer to a GeoJSON feature collection file, runs post-conversion checks and passes the payload
 * to the import action handler. Unless the settings exclude it, it builds and saves an action log
 * file, then deletes the export folder. The environment, dataset settings and payload are kept on
 * the instance between these steps, and the shared options object's LayerName may be written
 * during Run.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities.Attributes;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Import;

public class GeoPackageImporter : IImporter
{
    /// <summary>
    /// Fixed file type behind FileType; it also supplies the extension shown in messages and is
    /// part of the log file path.
    /// </summary>
    private const ImportExportFileType _fileType = ImportExportFileType.GeoPackage;

    /// <summary>
    /// Set by LoadFile during Run and null before then.
    /// </summary>
    private ImportResult? _payload;
    private readonly ILogger<GeoPackageImporter> _logger;
    private readonly IGeoPackageFileWorker _fileWorker;
    private readonly IImportWorker _importWorker;
    private readonly ImportActionHandler _importActionHandler;
    private readonly FileImportSettings? _options;
    private readonly LorledexSettings? _settings;
    /// <summary>
    /// Set at the start of Run, so EnvironmentId is null until Run is called.
    /// </summary>
    private LorledexEnvironment? _environment;

    public ImportExportFileType FileType => _fileType;
    public string? FilePath => _settings?.File;
    public ImportAction? TypeOfImport => _options?.TypeOfImport;
    public string? EnvironmentId => _environment?.Id;

    /// <summary>
    /// Result of the pre-conversion checks, reused by the post-conversion checks and the import
    /// handler.
    /// </summary>
    private DatasetImportSettings? _datasetImportSettings;

    public GeoPackageImporter(
        ILogger<GeoPackageImporter> logger,
        IGeoPackageFileWorker fileWorker,
        IImportWorker importWorker,
        ImportActionHandler importActionHandler,
        IOptions<FileImportSettings> options,
        IOptions<LorledexSettings> settings)
    {
        _logger = logger;
        _fileWorker = fileWorker;
        _importWorker = importWorker;
        _importActionHandler = importActionHandler;
        // The same options object is later updated by HandleMultiLayerFile when it fills in
        // LayerName.
        _options = options.Value;
        _settings = settings.Value;
    }

    public async Task Run(LorledexEnvironment env)
    {
        _environment = env;

        // Runs before any layer lookup, so these checks never depend on the chosen layer.
        _datasetImportSettings = await _importWorker.DoPreConversionChecks(env, _options, TypeOfImport);

        await HandleMultiLayerFile();

        // Still empty when no layer name was supplied and the file held zero or several layers;
        // those layers have only been logged, so nothing is imported.
        if (string.IsNullOrEmpty(_options.LayerName))
        {
            return;
        }

        _payload = await LoadFile();

        _importWorker.DoPostConversionChecks(_payload, _options, TypeOfImport, _datasetImportSettings, FilePath);

        _logger.LogInformation($"Invoking import action handler");
        await _importActionHandler.Import(
            EnvironmentId,
            _options,
            _payload,
            _datasetImportSettings);

        // Must come after Import because it reads the handler's ImportLogFilePath alongside the
        // payload's feature collection file.
        if (!_settings!.ExcludeLogFile)
        {
            _logger.LogInformation("Compiling results and generating import action log file");
            var geoJsonLogFilePath = await _importWorker.CreateActionLogFile(
                _payload.FeatureCollectionJsonFile!,
                _importActionHandler.ImportLogFilePath);
            await SaveLogFile(geoJsonLogFilePath!);
        }

        // Runs whether or not a log file was produced.
        await FileHelper.Delete(PathHelper.ExportFolder);
        _logger.LogInformation("Done");
    }

    private async Task HandleMultiLayerFile()
    {
        var layers = new List<string>();

        // Layers are only queried when no name was given; otherwise the list stays empty and the
        // given name is kept.
        if (string.IsNullOrEmpty(_options!.LayerName))
        {
            layers = await ShowLayers();
        }

        // A name is picked automatically only when there is exactly one layer; the text from the
        // last " (" on is cut off, so "parcels (a) (b)" becomes "parcels (a)".
        if (layers != null && layers.Count == 1)
        {
            // extract the first layer name
            var firstLayer = layers[0];
            if (firstLayer.LastIndexOf(" (") > -1)
            {
                firstLayer = firstLayer.Substring(0, firstLayer.LastIndexOf(" ("));
            }
            _options.LayerName = firstLayer;
        }
    }

    private async Task<List<string>> ShowLayers()
    {
        var layers = new List<string>();

        _logger.LogWarning("--layername not specified.");
        _logger.LogInformation($"Extracting layer information from file '{FilePath}'");
        // The task is started here but awaited inside the try, so a fault from it reaches the
        // catch below.
        var taskGetLayers = _fileWorker.GetFileLayers(FilePath!);

        try
        {
            await Task.WhenAll(taskGetLayers);
            // A result with Success false is turned into an exception here, so every failure path
            // ends in the catch.
            if (!taskGetLayers.Result.Success || taskGetLayers.Status == TaskStatus.Faulted)
                throw new Exception(taskGetLayers.Result.Message ?? "");

            if (taskGetLayers.Status == TaskStatus.RanToCompletion)
            {
                layers = taskGetLayers.Result.Layers!;
                if (layers!.Count > 0)
                {
                    _logger.LogInformation($"{UIHelper.Pluralise("layer", layers.Count)} found...");
                    foreach (var layer in layers)
                    {
                        _logger.LogInformation(layer);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Adds the "Extracting layer information failed." prefix and keeps the original as the
            // inner exception.
            throw new Exception("Extracting layer information failed. " + ex.Message, ex);
        }

        return layers;
    }

    private async Task SaveLogFile(string geoJsonLogFilePath)
    {
        // Target path built from the file type, dataset, log folder and log file name; all four
        // are treated as non-null.
        var destLogFilePath = FileHelper.GetFullImportLogFilePath(
            _fileType,
            _options!.Dataset!,
            _settings!.LogFolder!,
            _options!.LogFileName!);

        var saveResult = new GDALTransformResult();
        try
        {
            // Converts the temporary GeoJSON log into the destination file; any exception passes
            // to the caller unchanged.
            saveResult = await _fileWorker.SaveFile(
                geoJsonLogFilePath,
                destLogFilePath);
        }
        catch
        {
            throw;
        }
        
        // The temporary GeoJSON log is deleted only on success; on failure it stays on disk, the
        // error is logged and no exception is thrown.
        if (saveResult.Success)
        {
            await FileHelper.Delete(geoJsonLogFilePath);
            _logger.LogInformation($"Import action log file created: '{destLogFilePath}'");
        }
        else
        {
            if (saveResult.Error != null)
                _logger.LogError($"[{saveResult.Error.Name}][{saveResult.Error.Message}]");
        }
    }

    private async Task<ImportResult> LoadFile()
    {
        // The extension comes from the FileExtensionAttribute on the enum value and is only used
        // in messages.
        var fileExtension = EnumHelper.GetAttributeValue<FileExtensionAttribute, string>(_fileType);
        ImportResult? payload = null;

        _logger.LogInformation($"Extracting field information from file '{FilePath}'");
        _logger.LogInformation($"Searching for layer '{_options!.LayerName}'");
        var taskGetFields = GetFields();
        try
        {
            await Task.WhenAll(taskGetFields);
            // GetFields reports most failures through Success rather than by throwing, so this
            // check converts them into an exception; the catch then adds a second prefix.
            if (!taskGetFields.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
                throw new Exception($"Failed to read {fileExtension} file '{FilePath}'. {taskGetFields.Result.Message}");

            if (taskGetFields.Status == TaskStatus.RanToCompletion)
            {
                payload = taskGetFields.Result;
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Extracting field information failed. " + ex.Message, ex);
        }

        _logger.LogInformation($"Converting {fileExtension} file to JSON file 'w_feature-collection.json'");
        // Conversion starts only after field reading has succeeded and writes to the import
        // worker's WorkingFeatureCollectionPath.
        var taskConvertToGeoJSON = ConvertToGeoJSON();
        try
        {
            await Task.WhenAll(taskConvertToGeoJSON);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {ex.Message}", ex);
        }

        // ConvertToGeoJSON catches its own exceptions, so this is where a failed conversion stops
        // the import.
        if (!taskGetFields.Result.Success
            || !taskConvertToGeoJSON.Result.Success
            || taskGetFields.Status == TaskStatus.Faulted)
        {
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {taskGetFields.Result.Message} {taskConvertToGeoJSON.Result.Message}");
        }

        if (taskGetFields.Status == TaskStatus.RanToCompletion)
        {
            // Joins the two results: the field payload gains the path of the converted JSON file.
            payload!.FeatureCollectionJsonFile = taskConvertToGeoJSON.Result.FeatureCollectionJsonFile!;
        }
        return payload!;
    }

    private async Task<ImportResult> GetFields()
    {
        var importResult = new ImportResult();

        // now we've hopefully got a layername, we can get the fields
        Task<GetFileInformationResult> result = _fileWorker.GetFileColumns(FilePath!, _options!.LayerName!);
        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                var getFieldResult = result.Result;
                if (getFieldResult.Success)
                {
                    // The feature type is built from the collection's Alias together with the
                    // collection itself.
                    var featureType = GDALWorker.CreateFeatureType(
                        getFieldResult.FeatureCollection!.Alias!,
                        getFieldResult.FeatureCollection);

                    // final import result
                    importResult = new ImportResult
                    {
                        Success = getFieldResult.Success,
                        Message = getFieldResult.Message != null
                            ? getFieldResult.Message
                            : "",
                        ImportedFeatureCollection = getFieldResult.FeatureCollection,
                        ImportedFeatureType = featureType,
                        ProfileJson = null,
                        FeatureCollectionJsonFile = null,
                        FeatureTypeJsonFile = null,
                        ImportedTypesJson = null
                    };
                }
                else
                {
                    // The message comes from the worker's Error, or is "No message" when there is
                    // none.
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = getFieldResult.Error == null ? "No message" : getFieldResult.Error.Message
                    };
                }
            }
            else if (result.Status == TaskStatus.Faulted)
            {
                importResult.Message = result.Exception!.Message;
            }
        }
        catch (GeometryNotFoundException)
        {
            // GeometryNotFoundException alone is rethrown; LoadFile then wraps it with its
            // "Extracting field information failed." prefix.
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception becomes the message of the returned result instead of
            // propagating.
            importResult.Message = ex.Message;
        }

        return importResult;
    }

    private async Task<ImportResult> ConvertToGeoJSON()
    {
        var importResult = new ImportResult();

        // convert full file to importable format
        Task<ProcessResult> result = _fileWorker.ConvertToGeoJSON(FilePath!, _importWorker.WorkingFeatureCollectionPath, _options!.LayerName!);

        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                var getConvertResult = result.Result;
                if (getConvertResult.Success)
                {
                    // final import result
                    importResult = new ImportResult
                    {
                        Success = getConvertResult.Success,
                        Message = getConvertResult.Message != null
                            ? getConvertResult.Message
                            : "",
                        FeatureCollectionJsonFile = _importWorker.WorkingFeatureCollectionPath
                    };
                }
                else
                {
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = getConvertResult.Error == null ? "No message" : getConvertResult.Error.Message
                    };
                }
            }
            else if (result.Status == TaskStatus.Faulted)
            {
                importResult.Success = false;
                importResult.Message = result.Exception!.Message;
            }
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result, which LoadFile checks through Success.
            importResult.Success = false;
            importResult.Message = ex.Message;
        }

        return importResult;
    }
}
