#region

using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Attributes;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Extensions;
using lorledex.helper;
using lorledex.inout;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using lorledex.Workers.Import;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace lorledex.Workers.Import;

/// <summary>
/// Imports a GeoJSON file through the same steps as the CSV importer, but without coordinate column
/// names, a merge flag or alias renaming.
/// </summary>
public class GeoJsonImporter : IImporter
{
    /// <summary>
    /// Same value as FileType; used to build the log file path.
    /// </summary>
    private const ImportExportFileType _fileType = ImportExportFileType.GeoJSON;
    /// <summary>
    /// Object to store data throughout the conversion and checking process
    /// </summary>
    private ImportResult _payload;

    /// <summary>
    /// Logger
    /// </summary>
    private readonly ILogger<GeoJsonImporter> _logger;

    /// <summary>
    /// File Worker
    /// </summary>
    private readonly IGeoJsonFileWorker _fileWorker;

    /// <summary>
    /// Generic Importer
    /// </summary>
    private readonly IImportWorker _importWorker;

    /// <summary>
    /// Import Action Handler
    /// </summary>
    private readonly ImportActionHandler _importActionHandler;

    /// <summary>
    /// Options from the command line
    /// </summary>
    private readonly FileImportSettings _options;

    /// <summary>
    /// Lorledex Settings from command line
    /// </summary>
    private readonly LorledexSettings _settings;

    /// <summary>
    /// Lorledex Environment
    /// </summary>
    private LorledexEnvironment _environment;

    /// <summary>
    /// Dataset import settings
    /// </summary>
    private DatasetImportSettings _datasetImportSettings;

    #region Property Getters

    public ImportExportFileType FileType => ImportExportFileType.GeoJSON;

    /// <summary>
    /// FilePath to file being imported from Lorledex Command Line Settings
    /// </summary>
    public string FilePath => _settings?.File;

    /// <summary>
    /// Type of Import ImportAction from the --action option
    /// </summary>
    public ImportAction? TypeOfImport => _options?.TypeOfImport;

    /// <summary>
    /// Lorledex Enviroment
    /// </summary>
    public string EnvironmentId => _environment?.Id;
    #endregion Property Getters

    /// <summary>
    /// Import Constructor
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="fileWorker">File Worker</param>
    /// <param name="importWorker">Import Worker</param>
    /// <param name="importActionHandler">Import Action Handler</param>
    /// <param name="options">Settings from the command line</param>
    /// <param name="settings">Lorledex Settings from command line</param>
    public GeoJsonImporter(
        ILogger<GeoJsonImporter> logger,
        IGeoJsonFileWorker fileWorker,
        IImportWorker importWorker,
        ImportActionHandler importActionHandler,
        IOptions<FileImportSettings> options,
        IOptions<LorledexSettings> settings
        )
    {
        _logger = logger;
        _fileWorker = fileWorker;
        _importWorker = importWorker;
        _importActionHandler = importActionHandler;
        _options = options.Value;
        _settings = settings.Value;
    }

    /// <summary>
    /// Steps depend on each other in order: the check results and the payload from each step feed
    /// the next. An exception in any step skips deletion of the work folder.
    /// </summary>
    public async Task Run(LorledexEnvironment env)
    {
        // Set Environment
        _environment = env;

        // 1. Checks (prior to file conversion)
        _datasetImportSettings = await _importWorker.DoPreConversionChecks(env, _options, TypeOfImport);

        // 2. Load file into data object and convert to GeoJSON
        _payload = await LoadFile();

        // 3. Checks (after file conversion)
        _importWorker.DoPostConversionChecks(_payload, _options, TypeOfImport, _datasetImportSettings, FilePath);

        _logger.LogInformation("Invoking import action handler");

        // Reads EnvironmentId, so _environment must be set first.
        await _importActionHandler.Import(
            EnvironmentId,
            _options,
            _payload,
            _datasetImportSettings);

        // Create log file unless requested not to
        if (!_settings.ExcludeLogFile)
        {
            _logger.LogInformation("Compiling results and generating import action log file");
            // ImportLogFilePath is read only after Import has finished.
            string geoJsonLogFilePath = await _importWorker.CreateActionLogFile(
                _payload.FeatureCollectionJsonFile,
                _importActionHandler.ImportLogFilePath);
            await SaveLogFile(geoJsonLogFilePath);
        }

        // Final cleanup of /work folder
        await FileHelper.Delete(PathHelper.ExportFolder);

        _logger.LogInformation("Done");
    }

    /// <summary>
    /// Saves log file
    /// </summary>
    /// <param name="geoJsonLogFilePath"></param>
    /// <returns></returns>
    private async Task SaveLogFile(string geoJsonLogFilePath)
    {
        // Get final path of output based on datalog
        string destLogFilePath = FileHelper.GetFullImportLogFilePath(
            _fileType,
            _options.Dataset,
            _settings.LogFolder,
            _options.LogFileName);

        // Save file
        GDALTransformResult result = new();

        try
        {
            // A failed save is only logged; the temporary file is kept and Run continues to Done.
            result = await _fileWorker.SaveFile(
                geoJsonLogFilePath,
                destLogFilePath);

            // Delete temp file only if there is a success
            if (result.Success)
            {
                await FileHelper.Delete(geoJsonLogFilePath);
                _logger.LogInformation($"Import action log file created: '{destLogFilePath}'");
            }
            else if (result.Error != null)
            {
                // No log entry is written if the save fails without an Error object.
                _logger.LogError($"[{result.Error.Name}][{result.Error.Message}]");
            }
        }
        catch
        {
            throw;
        }
    }

    #region File IO

    /// <summary>
    /// Creates ImportResult data object, which contains fields,types, and geojson output of import file
    /// </summary>
    private async Task<ImportResult> LoadFile()
    {

        // Used only in log and error messages.
        string fileExtension = FileType.GetAttributeValue<FileExtensionAttribute, string>();
        ImportResult payload = null;

        // Get GDAL Fields from uploaded file
        _logger.LogInformation($"Extracting field information from file '{FilePath}'");
        Task<ImportResult> taskGetFields = GetFields();

        try
        {
            // Anything GetFields rethrows, such as GeometryNotFoundException, surfaces here and is
            // wrapped below with the original kept as inner exception.
            await Task.WhenAll(taskGetFields);

            // Throw Exception if taskgetFields is not successful
            if (!taskGetFields.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
            {
                // Caught by the catch below, so the final message starts "Extracting field
                // information failed. Failed to read".
                throw new Exception($"Failed to read {fileExtension} file '{FilePath}'. {taskGetFields.Result.Message}");
            }
            else if (taskGetFields.Status == TaskStatus.RanToCompletion)
            {
                // The feature type alias is kept as read from the file.
                payload = taskGetFields.Result;
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Extracting field information failed. " + ex.Message, ex);
        }

        // Convert GDAL
        _logger.LogInformation($"Converting {fileExtension} file to JSON file 'w_feature-collection.json'");
        Task<ImportResult> taskConvertToGeoJSON = ConvertToGeoJSON();

        try
        {
            // ConvertToGeoJSON turns errors raised while awaiting into a failed result, so
            // failures are normally reported by the check below.
            await Task.WhenAll(taskConvertToGeoJSON);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {ex.Message}", ex);
        }

        // Throw exception if taskGetFields or taskConvertToGeoJSON is not successful
        if (!taskGetFields.Result.Success || !taskConvertToGeoJSON.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
        {
            // Joins the messages of both steps, separated by a space.
            throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. {taskGetFields.Result.Message} {taskConvertToGeoJSON.Result.Message}");
        }
        else if (taskGetFields.Status == TaskStatus.RanToCompletion)
        {
            // Only the output path comes from the conversion; fields and feature type come from
            // GetFields.
            payload.FeatureCollectionJsonFile = taskConvertToGeoJSON.Result.FeatureCollectionJsonFile;
        }

        return payload;
    }

    /// <summary>
    /// Creates initial ImportResult data object with fields from ogrinf.exe
    /// </summary>
    /// <returns>ImportResult object with Fields populated</returns>
    private async Task<ImportResult> GetFields()
    {
        // Create new data object to store results of File Analyzer
        ImportResult importResult = new();

        // Run GDAL to get columns and types
        Task<GetFileInformationResult> result = _fileWorker.GetFileColumns(FilePath);

        // Errors here are returned as results with a message, except GeometryNotFoundException,
        // which is rethrown so LoadFile can keep it as the inner exception.
        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                // Get result from Task
                GetFileInformationResult getFileInformationResult = result.Result;

                // If success, store Fields in importResult and feature type

                if (getFileInformationResult.Success)
                {
                    // Get raw FeatureType and FeatureCollection objects
                    FeatureType ft = GDALWorker.CreateFeatureType(getFileInformationResult.FeatureCollection.Alias, getFileInformationResult.FeatureCollection);

                    importResult = new ImportResult
                    {
                        // properties copied from getFileInformationResult
                        Success = getFileInformationResult.Success,
                        Message = getFileInformationResult.Message != null ? getFileInformationResult.Message : "",
                        ImportedFeatureCollection = getFileInformationResult.FeatureCollection,

                        ImportedFeatureType = ft,

                        // Unused, for now
                        ProfileJson = null,
                        FeatureCollectionJsonFile = null,
                        FeatureTypeJsonFile = null,
                        ImportedTypesJson = null
                    };
                }
                else
                {
                    // A failed read does not set the feature collection or feature type; LoadFile
                    // throws before using them.
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = getFileInformationResult.Error == null ? "No message" : getFileInformationResult.Error.Message,
                    };
                }
            }
            else if (result.Status == TaskStatus.Faulted)
            {
                importResult.Message = result.Exception.Message;
            }
        }
        catch (GeometryNotFoundException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The message ends up in LoadFile's "Failed to read" error.
            importResult.Message = ex.Message;
        }

        return importResult;
    }

    /// <summary>
    /// Convert output file to GeoJSON Format
    /// </summary>
    /// <returns></returns>
    private async Task<ImportResult> ConvertToGeoJSON()
    {
        // Create new data object to store results of the conversion
        ImportResult importResult = new();

        // Output goes to the shared working path, which is also stored on the result and later
        // used to build the action log file.
        Task<ProcessResult> result = _fileWorker.ConvertToGeoJSON(FilePath, _importWorker.WorkingFeatureCollectionPath);

        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                // Get result from Task
                ProcessResult processResult = result.Result;

                // Set importResult based on success/failure of GDAL
                if (processResult.Success)
                {
                    // FeatureCollectionJsonFile is set only on success; LoadFile copies it onto
                    // the payload.
                    importResult = new ImportResult
                    {
                        Success = processResult.Success,
                        Message = processResult.Message != null ? processResult.Message : "",

                        FeatureCollectionJsonFile = _importWorker.WorkingFeatureCollectionPath
                    };
                }
                else
                {
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = processResult.Error == null ? "No message" : processResult.Error.Message,
                    };
                }
            }
            else if (result.Status == TaskStatus.Faulted)
            {
                importResult.Success = false;
                importResult.Message = result.Exception.Message;
            }
        }
        catch (Exception ex)
        {
            // Errors while awaiting the conversion become a result with Success false rather than
            // an exception.
            importResult.Success = false;
            importResult.Message = ex.Message;
        }
        return importResult;
    }
    #endregion File IO
}
