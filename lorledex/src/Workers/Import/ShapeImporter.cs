/*
 * Imports a MapInfo-free Esri shape file into a lorledex environment in two load steps: its
 * columns are read into a feature collection and feature type, then it is converted into a GeoJSON
 * working file. Run drives the whole job and keeps the environment, dataset settings and loaded
 * payload in fields that later steps read. Because of that the order is fixed: pre-conversion
 * checks, load, post-conversion checks, import, optional action log, then removal of the temporary
 * export folder. Failures while loading become exceptions that carry the worker's messages, so
 * anything that throws stops Run before the temp folder is deleted.
 */
using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities.Attributes;
using lorledex.helper;
using lorledex.inout;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using lorledex.entities.Enums;

namespace lorledex.Workers.Import;

/// <summary>
/// Importer worker for Esri Shape files
/// </summary>
public class ShapeImporter(
    ILogger<ShapeImporter> logger,
    IShapeFileWorker fileWorker,
    IImportWorker importWorker,
    ImportActionHandler importActionHandler,
    IOptions<FileImportSettings> options,
    IOptions<LorledexSettings> settings) : IImporter
{
    /// <summary>
    /// This fixed file type supplies the extension used in error messages and is passed when
    /// SaveLogFile builds the log file path.
    /// </summary>
    private const ImportExportFileType _fileType = ImportExportFileType.ShapeFile;

    #region declarations

    /// <summary>
    /// Assigned by LoadFile inside Run; it holds the imported feature collection, the feature type
    /// and the GeoJSON working file path read by the post-conversion checks, the import handler and
    /// the action log.
    /// </summary>
    private ImportResult _payload = null!;

    private readonly ILogger<ShapeImporter> _logger = logger;

    private readonly IShapeFileWorker _fileWorker = fileWorker;

    private readonly IImportWorker _importWorker = importWorker;

    private readonly ImportActionHandler _importActionHandler = importActionHandler;

    private readonly FileImportSettings _options = options.Value;

    private readonly LorledexSettings _settings = settings.Value;

    #endregion declarations

    #region properties

    /// <summary>
    /// Gets the file type being imported
    /// </summary>
    public ImportExportFileType FileType => _fileType;

    /// <summary>
    /// Gets the file path to the file we want to import
    /// </summary>
    public string? FilePath => _settings?.File;

    /// <summary>
    /// Gets the type of import we want to perform on the dataset
    /// </summary>
    public ImportAction? TypeOfImport => _options?.TypeOfImport;

    /// <summary>
    /// Gets the environment id
    /// </summary>
    public string? EnvironmentId => _environment?.Id;

    /// <summary>
    /// Set at the start of Run; EnvironmentId reads its Id, so that property is null until Run has
    /// been called.
    /// </summary>
    private LorledexEnvironment? _environment;
    /// <summary>
    /// Comes from the pre-conversion checks and is handed on unchanged to the post-conversion
    /// checks and the import handler.
    /// </summary>
    private DatasetImportSettings? _datasetImportSettings;

    #endregion properties

    /// <summary>
    /// Runs the import
    /// </summary>
    public async Task Run(LorledexEnvironment env)
    {
        _environment = env;
        // If these checks throw, the shape file is never read.
        _datasetImportSettings = await _importWorker.DoPreConversionChecks(env, _options, TypeOfImport);

        // load the file using GDAL
        _payload = await LoadFile();

        // Needs the payload from LoadFile, including the working GeoJSON path, so it cannot move
        // above the load.
        _importWorker.DoPostConversionChecks(_payload, _options, TypeOfImport, _datasetImportSettings, FilePath);

        // start the import
        _logger.LogInformation("Invoking import action handler");
        // EnvironmentId relies on the environment stored at the top of Run.
        await _importActionHandler.Import(EnvironmentId, _options, _payload, _datasetImportSettings);

        if (!_settings.ExcludeLogFile)
        {
            _logger.LogInformation("Compiling results and generating import action log file");
            // The action log joins the converted feature collection with the log the import
            // handler wrote, so it can only be built after Import has finished.
            string geoJsonLogFilePath = await _importWorker.CreateActionLogFile(_payload.FeatureCollectionJsonFile!, _importActionHandler.ImportLogFilePath);
            await SaveLogFile(geoJsonLogFilePath);
        }

        // the work is done, so let's clean up the temp folder
        await FileHelper.Delete(PathHelper.ExportFolder);

        _logger.LogInformation("Done");
    }

    /// <summary>
    /// Save the GeoJson log file
    /// </summary>
    private async Task SaveLogFile(string geoJsonLogFilePath)
    {
        // The destination is built from the file type, the dataset name, the configured log folder
        // and the log file name.
        string destLogFilePath = FileHelper.GetFullImportLogFilePath(_fileType, _options.Dataset, _settings.LogFolder, _options.LogFileName);
        GDALTransformResult result = new();
        try
        {
            // WorkingFolder from the save result then replaces the computed path, so the success
            // message reports the location the worker returned.
            result = await _fileWorker.SaveFile(geoJsonLogFilePath, destLogFilePath);
            destLogFilePath = result.WorkingFolder;
        }
        catch
        {
            // Exceptions from SaveFile are rethrown unchanged, which also skips the temp folder
            // cleanup in Run.
            throw;
        }

        // Only a successful save deletes the intermediate GeoJSON log; on failure the file stays,
        // and an error is logged only when the result carries an Error object.
        if (result.Success)
        {
            // delete the source file that was converted
            await FileHelper.Delete(geoJsonLogFilePath);
            _logger.LogInformation($"Import action log file created: '{destLogFilePath}'");
        }
        else if (result.Error is not null)
            _logger.LogError($"[{result.Error.Name}][{result.Error.Message}]");
    }

    /// <summary>
    /// Reads fields first and converts second; the returned payload is the GetFields result with
    /// FeatureCollectionJsonFile filled in from the conversion.
    /// </summary>
    private async Task<ImportResult> LoadFile()
    {
        string fileExtension = _fileType.GetAttributeValue<FileExtensionAttribute, string>();
        ImportResult payload = null!;

        _logger.LogInformation($"Extracting field information from file '{FilePath}'");

        Task<ImportResult> taskGetFields = GetFields();

        try
        {
            // load the shape file
            await Task.WhenAll(taskGetFields);

            // A failed field read throws here and is caught just below, so callers see the
            // worker's message behind the "Extracting field information failed." prefix.
            if (!taskGetFields.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
                throw new Exception($"Failed to read {fileExtension} file '{FilePath}'. {taskGetFields.Result.Message}");

            if (taskGetFields.Status == TaskStatus.RanToCompletion)
                payload = taskGetFields.Result;
        }
        catch (Exception ex)
        {
            // The same wrapping applies to a GeometryNotFoundException rethrown by GetFields.
            throw new Exception($"Extracting field information failed. {ex.Message}", ex);
        }

        _logger.LogInformation($"Converting {fileExtension} file to JSON file 'w_feature-collection.json'");

        // Conversion starts only after the field read has succeeded.
        Task<ImportResult> taskConvertToGeoJSON = ConvertToGeoJSON();
        try
        {
            // convert the file to GeoJSON
            await Task.WhenAll(taskConvertToGeoJSON);
        }
        catch (Exception ex)
        {
            // ConvertToGeoJSON turns its own exceptions into a failed result, so most conversion
            // failures reach the Success check below rather than this catch.
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {ex.Message}", ex);
        }

        if (!taskGetFields.Result.Success || !taskConvertToGeoJSON.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
        {
            // Both messages are appended; for example, an empty field message and a conversion
            // message "bad geometry" give text ending in "to JSON file.  bad geometry".
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {taskGetFields.Result.Message} {taskConvertToGeoJSON.Result.Message}");
        }

        if (taskGetFields.Status == TaskStatus.RanToCompletion)
            payload!.FeatureCollectionJsonFile = taskConvertToGeoJSON.Result.FeatureCollectionJsonFile;

        return payload!;
    }

    /// <summary>
    /// Reports failure through the returned result instead of throwing, except for
    /// GeometryNotFoundException, which propagates to LoadFile.
    /// </summary>
    private async Task<ImportResult> GetFields()
    {
        ImportResult importResult = new();
        Task<GetFileInformationResult> result = _fileWorker.GetFileColumns(FilePath!);

        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                GetFileInformationResult information = result.Result;
                if (information.Success)
                {
                    // The feature type is derived from the collection's alias together with the
                    // collection itself.
                    FeatureType featureType = GDALWorker.CreateFeatureType(information.FeatureCollection.Alias, information.FeatureCollection);
                    // The JSON file properties stay null here; LoadFile sets
                    // FeatureCollectionJsonFile after conversion.
                    importResult = new ImportResult
                    {
                        Success = information.Success,
                        Message = information.Message is null ? "" : information.Message,
                        ImportedFeatureCollection = information.FeatureCollection,
                        ImportedFeatureType = featureType,
                        ProfileJson = null,
                        FeatureCollectionJsonFile = null,
                        FeatureTypeJsonFile = null,
                        ImportedTypesJson = null
                    };
                }
                else
                    importResult = new ImportResult() { Success = false, Message = information.Error is not null ? information.Error.Message : "No message" };
            }
            else if (result.Status == TaskStatus.Faulted)
                importResult.Message = result.Exception!.Message;
        }
        catch (GeometryNotFoundException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Other exceptions only set Message; LoadFile throws unless Success is true.
            importResult.Message = ex.Message;
        }

        return importResult;
    }

    /// <summary>
    /// Converts the shape file into the import worker's working feature-collection path and returns
    /// the outcome; any exception becomes a result with Success false and the exception's message.
    /// </summary>
    private async Task<ImportResult> ConvertToGeoJSON()
    {
        ImportResult importResult = new();
        Task<lorledex.entities.Base.ProcessResult> result = _fileWorker.ConvertToGeoJSON(FilePath!, _importWorker.WorkingFeatureCollectionPath);

        try
        {
            await Task.WhenAll(result);
            if (result.Status == TaskStatus.RanToCompletion)
            {
                lorledex.entities.Base.ProcessResult processResult = result.Result;
                if (processResult.Success)
                    importResult = new ImportResult { Success = processResult.Success, Message = processResult.Message is null ? "" : processResult.Message, FeatureCollectionJsonFile = _importWorker.WorkingFeatureCollectionPath };
                else
                    importResult = new ImportResult() { Success = false, Message = processResult.Error is null ? "No message" : processResult.Error.Message };
            }
            else if (result.Status == TaskStatus.Faulted)
            {
                importResult.Success = false;
                importResult.Message = result.Exception!.Message;
            }
        }
        catch (Exception ex)
        {
            importResult.Success = false;
            importResult.Message = ex.Message;
        }

        return importResult;
    }
}
