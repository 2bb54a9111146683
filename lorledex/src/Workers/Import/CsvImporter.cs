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
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

#endregion

namespace lorledex.Workers.Import;

/// <summary>
/// Imports a CSV file: checks the target dataset, reads the columns, converts the file to GeoJSON
/// using the configured longitude and latitude columns, checks the result, runs the import action
/// and can save a log file.
/// </summary>
public class CsvImporter : IImporter
{
    /// <summary>
    /// Same value as FileType; used to build the log file path.
    /// </summary>
    private const ImportExportFileType _fileType = ImportExportFileType.Csv;

    // Object to store data throughout the conversion and checking process
    private ImportResult _payload;

    /// <summary>
    /// Logger
    /// </summary>
    private readonly ILogger<CsvImporter> _logger;

    /// <summary>
    /// File Worker
    /// </summary>
    private readonly ICsvFileWorker _fileWorker;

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

    public ImportExportFileType FileType => ImportExportFileType.Csv;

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
    public CsvImporter(
        ILogger<CsvImporter> logger,
        ICsvFileWorker fileWorker,
        IImportWorker importWorker,
        ImportActionHandler importActionHandler,
        IOptions<FileImportSettings> options,
        IOptions<LorledexSettings> settings)
    {
        _logger = logger;
        _fileWorker = fileWorker;
        _importWorker = importWorker;
        _importActionHandler = importActionHandler;
        _options = options.Value;
        _settings = settings.Value;
    }

    /// <summary>
    /// Steps run in this order because each uses what the previous one produced: the dataset
    /// settings from the first checks feed the post-conversion checks and the import, and the
    /// payload feeds both. An exception in any step leaves the method before the work folder is
    /// deleted.
    /// </summary>
    public async Task Run(LorledexEnvironment env)
    {
        // Must be set before Import below, which reads EnvironmentId from it.
        _environment = env;

        // 1. Checks (prior to file conversion)
        _datasetImportSettings = await _importWorker.DoPreConversionChecks(env, _options, TypeOfImport);

        // 2. Load file into data object and convert to GeoJSON
        _payload = await LoadFile();

        // 3. Checks (after file conversion)
        _importWorker.DoPostConversionChecks(_payload, _options, TypeOfImport, _datasetImportSettings, FilePath);

        _logger.LogInformation("Invoking import action handler");

        await _importActionHandler.Import(
            EnvironmentId,
            _options,
            _payload,
            _datasetImportSettings);

        // Create log file unless requested not to
        if (!_settings.ExcludeLogFile)
        {
            _logger.LogInformation("Compiling results and generating import action log file");
            // ImportLogFilePath is read only after Import has finished, and is combined with the
            // working feature collection written during conversion.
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
            // A failed save is only logged, not thrown; the temporary log file is then kept and
            // Run still reports Done.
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
                // A failed save with no Error object logs nothing.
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

        string longitudeFieldName = _options.LongitudeFieldName;
        string latitudeFieldName = _options.LatitudeFieldName;
        ImportResult payload = null;

        // Get GDAL Fields from uploaded file
        _logger.LogInformation($"Extracting field information from file '{FilePath}'");
        Task<ImportResult> taskGetFields = GetFields(FilePath, longitudeFieldName, latitudeFieldName);

        try
        {
            // Anything GetFields rethrows, such as GeometryNotFoundException, surfaces here and is
            // wrapped below with the original kept as inner exception.
            await Task.WhenAll(taskGetFields);

            // Throw Exception if taskgetFields is not successful
            if (!taskGetFields.Result.Success || taskGetFields.Status == TaskStatus.Faulted)
            {
                // This throw is caught by the catch below, so the final message starts "Extracting
                // field information failed. Failed to read".
                throw new Exception($"Failed to read {fileExtension} file '{ FilePath}'. {taskGetFields.Result.Message}");
            }
            else if (taskGetFields.Status == TaskStatus.RanToCompletion)
            {
                payload = taskGetFields.Result;
                // Stored on the payload, which the later checks and the import action receive.
                payload.LatitudeFieldName = latitudeFieldName;
                payload.LongitudeFieldName = longitudeFieldName;

                // PATCH: OGRCSV is a weak feature type, do not use. Change it to the file name
                if (payload.ImportedFeatureType != null && payload.ImportedFeatureType.Alias == "OGRCSV")
                {
                    // For example, a file '/data/stores.csv' gives the alias 'stores'.
                    payload.ImportedFeatureType.Alias = Path.GetFileNameWithoutExtension(FilePath);
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Extracting field information failed. " + ex.Message, ex);
        }

        // Convert GDAL
        _logger.LogInformation($"Converting {fileExtension} file to JSON file 'w_feature-collection.json'");
        // Merge only for update_matching or update_nominated; any other action, or none, converts without merging.
        bool mergeFile = TypeOfImport == ImportAction.UpdateMatchingFields || TypeOfImport == ImportAction.Update;
        Task<ImportResult> taskConvertToGeoJSON = ConvertToGeoJSON(FilePath, mergeFile, longitudeFieldName, latitudeFieldName);

        try
        {
            // ConvertToGeoJSON turns errors raised while awaiting into a failed result, so most
            // failures are reported by the check below rather than here.
            await Task.WhenAll(taskConvertToGeoJSON);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to convert { fileExtension} file '{ FilePath}' to JSON file. {ex.Message}");
        }

        // Throw exception if taskGetFields or taskConvertToGeoJSON is not successful
        if (!taskGetFields.Result.Success ||
            !taskConvertToGeoJSON.Result.Success ||
            taskGetFields.Status == TaskStatus.Faulted)
        {
            // Joins the messages of both steps, separated by a space.
            throw new Exception($"Failed to convert {fileExtension} file '{ FilePath}' to JSON file. {taskGetFields.Result.Message} {taskConvertToGeoJSON.Result.Message}");
        }
        else if (taskGetFields.Status == TaskStatus.RanToCompletion)
        {
            // Only the output path is taken from the conversion; fields and feature type stay as
            // read by GetFields.
            payload.FeatureCollectionJsonFile = taskConvertToGeoJSON.Result.FeatureCollectionJsonFile;
        }

        return payload;
    }

    /// <summary>
    /// Creates initial ImportResult data object with fields from ogrinf.exe
    /// </summary>
    /// <returns>ImportResult object with Fields populated</returns>
    private async Task<ImportResult> GetFields(
        string inputFilePath,
        string longitudeFieldName,
        string latitudeFieldName
        )
    {
        // Create new data object to store results of File Analyzer
        ImportResult importResult = new();

        // Run GDAL to get columns and types
        Task<GetFileInformationResult> result = _fileWorker.GetFileColumns(
            csvFilePath: inputFilePath,
            longitudeFieldName: longitudeFieldName,
            latitudeFieldName: latitudeFieldName);

        // Errors here come back as a result with a message instead of an exception, except
        // GeometryNotFoundException, which is rethrown so the caller keeps that type as the inner
        // exception.
        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                // Get result from Task
                GetFileInformationResult fileInformation = result.Result;

                // If success, store Fields in importResult and feature type

                if (fileInformation.Success)
                {
                    // The alias comes from the collection as read; for CSV files LoadFile may
                    // replace it with the file name.
                    FeatureType ft = GDALWorker.CreateFeatureType(fileInformation.FeatureCollection.Alias, fileInformation.FeatureCollection);
                    importResult = new ImportResult
                    {
                        // properties copied from GetFileInforamtionResult
                        Success = fileInformation.Success,
                        Message = fileInformation.Message != null ? fileInformation.Message : "",

                        ImportedFeatureCollection = fileInformation.FeatureCollection,

                        // backup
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
                    // throws on it before using them.
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = fileInformation.Error == null ? "No message" : fileInformation.Error.Message,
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
    /// <param name="inputFilePath"></param>
    /// <returns></returns>
    private async Task<ImportResult> ConvertToGeoJSON(
        string inputFilePath,
        bool isMerge,
        string longitudeFieldName,
        string latitudeFieldName
        )
    {
        // Create new data object to store results of the conversion
        ImportResult importResult = new();

        // Writes to the shared working path; the same path is stored on the result and later used
        // for the action log file.
        Task<ProcessResult> result = _fileWorker.ConvertToGeoJSON(
            inputFilePath,
            _importWorker.WorkingFeatureCollectionPath,
            isMerge,
            longitudeFieldName: longitudeFieldName,
            latitudeFieldName: latitudeFieldName
            );

        try
        {
            await Task.WhenAll(result);

            if (result.Status == TaskStatus.RanToCompletion)
            {
                // Get result from Task
                ProcessResult gdalResult = result.Result;

                // Set importResult based on success/failure of GDAL
                if (gdalResult.Success)
                {
                    // FeatureCollectionJsonFile is set only on success; LoadFile copies it onto
                    // the payload.
                    importResult = new ImportResult
                    {
                        Success = gdalResult.Success,
                        Message = gdalResult.Message != null ? gdalResult.Message : "",

                        FeatureCollectionJsonFile = _importWorker.WorkingFeatureCollectionPath
                    };
                }
                else
                {
                    importResult = new ImportResult
                    {
                        Success = false,
                        Message = gdalResult.Error == null ? "No message" : gdalResult.Error.Message,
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
