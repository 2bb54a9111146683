using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities.Attributes;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using lorledex.interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace lorledex.Workers.Import
{
    /// <summary>
    /// This class provides methods for fetching and importing data
    /// into the spatial data hub.
    /// </summary>
    public class KmlImporter : IImporter
    {
        /// <summary>
        /// The _file type of the data to import. This must be an
        /// element in the ImportExportFileType enumerator.
        /// </summary>
        private const ImportExportFileType _fileType = ImportExportFileType.Kml;

        /// <summary>
        /// Set by each Run from the result of LoadFile.
        /// </summary>
        ImportResult? _payload = null;

        private readonly ILogger<KmlImporter> _logger;
        private readonly IKmlFileWorker _fileWorker;
        private readonly IImportWorker _importWorker;
        private readonly ImportActionHandler _importActionHandler;
        private readonly FileImportSettings _options;
        private readonly LorledexSettings _settings;
        private LorledexEnvironment? _environment = null;
        private DatasetImportSettings? _datasetImportSettings = null;


        /// <summary>
        /// The file type of the data to import.
        /// </summary>
        public ImportExportFileType FileType => _fileType;

        /// <summary>
        /// The path to the file to import.
        /// </summary>
        public string? FilePath => _settings?.File;

        /// <summary>
        /// The import action as a name/value pair.
        /// </summary>
        public ImportAction? TypeOfImport => _options == null ? null : _options.TypeOfImport;

        /// <summary>
        /// Null until Run has been called.
        /// </summary>
        public string? EnvironmentId => _environment == null ? null : _environment.Id;

        /// <summary>
        /// Initializes a new instance of the <see cref="KmlImporter"/> class.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="fileWorker"></param>
        /// <param name="importWorker"></param>
        /// <param name="importActionHandler"></param>
        /// <param name="options"></param>
        /// <param name="settings"></param>
        public KmlImporter(
            ILogger<KmlImporter> logger,
            IKmlFileWorker fileWorker,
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

        public async Task Run(LorledexEnvironment env)
        {
            // The environment is stored so that EnvironmentId refers to this run when the handler
            // is called.
            _environment = env;

            // The returned dataset settings feed the post-conversion checks and the import
            // handler, so this must run first.
            _datasetImportSettings = await _importWorker
                .DoPreConversionChecks(env, _options, TypeOfImport);

            // This must run before the empty-name check below, because it may fill in LayerName.
            await HandleMultiLayerFile();

            // If the user called this per file then the layer should have
            // been selected by now. If not, ignore.
            if (string.IsNullOrEmpty(_options.LayerName))
                return;

            _payload = await LoadFile();

            // These checks run on the converted payload before anything is imported.
            _importWorker.DoPostConversionChecks(_payload, _options, 
                TypeOfImport, _datasetImportSettings, FilePath);

            _logger.LogInformation("Invoking import action handler");
            
            // The action log read below comes from this handler, so the import must finish first.
            await _importActionHandler.Import(EnvironmentId, _options, _payload, _datasetImportSettings);

            // The log file uses the payload's GeoJSON file and the handler's log path, and is
            // converted to KML by SaveLogFile.
            if (!_settings.ExcludeLogFile)
            {
                _logger.LogInformation("Compiling results and generating import action log file");
                // Create a logfile for GeoJSON
                string geoJsonLogFilePath = await _importWorker.CreateActionLogFile(
                    _payload.FeatureCollectionJsonFile!,
                    _importActionHandler.ImportLogFilePath);

                // Convert logfile to KML
                await SaveLogFile(geoJsonLogFilePath);
            }

            // Housekeeping
            await FileHelper.Delete(PathHelper.ExportFolder);

            _logger.LogInformation("Done");
        }

        /// <summary>
        /// Checks to see if there are multiple layers to choose from (e.g in GPX
        /// file) and if found and only one found will set the layer. Otherwise continue.
        /// When no layer name was given, the layers are listed by ShowLayers here. If still
        /// no layer is set, Run returns before calling LoadFile. This logic is a bit messy.
        /// </summary>
        /// <returns></returns>
        private async Task HandleMultiLayerFile()
        {
            List<string> layers = new();

            // Layers are listed only when no layer name was given. Otherwise the list stays empty
            // and the given name is kept.
            if (string.IsNullOrEmpty(_options.LayerName))
                layers = await ShowLayers();

            // A layer is picked only when exactly one is listed. With zero or several, LayerName
            // stays empty and Run returns without importing.
            if (layers != null && layers.Count == 1)
            {
                string alias = layers[0];
                // Only the last " (" and what follows it are cut, so "Roads (x)" becomes "Roads"
                // and "A (b) (c)" becomes "A (b)". A name with no " (" is used as is.
                if (alias.LastIndexOf(" (") > -1)
                    alias = alias.Substring(0, alias.LastIndexOf(" ("));
                _options.LayerName = alias;
            }
        }

        /// <summary>
        /// Logs a warning that no layer name was given, then returns the layers reported by the
        /// file worker. It can return an empty list, and any failure is thrown with a prefix added.
        /// </summary>
        private async Task<List<string>> ShowLayers()
        {
            List<string> layers = new();

            _logger.LogWarning("--layername not specified.");
            _logger.LogInformation($"Extracting layer information from file '{FilePath}'");

            // Call into the file worker to get the layers
            Task<GetFileInformationResult> taskGetLayers = _fileWorker.GetFileLayers(FilePath!);

            try
            {
                await Task.WhenAll(taskGetLayers);

                // A faulted task throws at the await above, so failures reach the catch, which
                // wraps them with a prefix.
                if (!taskGetLayers.Result.Success 
                    || taskGetLayers.Status == TaskStatus.Faulted)
                    throw new Exception(taskGetLayers.Result.Message ?? "");

                if (taskGetLayers.Status == TaskStatus.RanToCompletion)
                {
                    layers = taskGetLayers.Result.Layers;
                    if (layers.Count > 0)
                    {
                        _logger.LogInformation(UIHelper.Pluralise("layer", layers.Count()) + " found...");

                        foreach (string layer in layers)
                            _logger.LogInformation(layer);
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception is kept, and its message is added after the prefix.
                throw new Exception("Extracting layer information failed. " + ex.Message, ex);
            }

            return layers;

        }

        /// <summary>
        /// Saves the GeoJSON action log file as KML. Save is done
        /// via the file worker to use GDAL.
        /// </summary>
        /// <param name="geoJsonLogFilePath"></param>
        /// <returns></returns>
        private async Task SaveLogFile(string geoJsonLogFilePath)
        {
            // Dataset and LogFolder are assumed to be set; the path depends on the dataset, the
            // log folder and the optional log file name.
            string destLogFilePath = FileHelper.GetFullImportLogFilePath(
                ImportExportFileType.Kml,
                _options.Dataset!,
                _settings.LogFolder!,
                _options.LogFileName);

            GDALTransformResult result = new();

            try
            {
                result = await _fileWorker.SaveFile(geoJsonLogFilePath, destLogFilePath, null, null);
            }
            catch { throw; }

            // The intermediate GeoJSON log is deleted only after a successful save. On failure it
            // stays, and an error is logged only when one is reported.
            if (result.Success)
            {
                await FileHelper.Delete(geoJsonLogFilePath);
                _logger.LogInformation("Import action log file created: '" + destLogFilePath + "'");
            }
            else if (result.Error != null)
            {
                _logger.LogError($"[{result.Error.Name}][{result.Error.Message}]");
            }

        }



        /// <summary>
        /// Uses the file worker to get the fields and then convert the file to
        /// GeoJSON sequence file that can be parsed into a layer of 'features'.
        /// </summary>
        /// <returns></returns>
        private async Task<ImportResult> LoadFile()
        {
            // The extension appears only in log and exception messages.
            string fileExtension = EnumHelper.GetAttributeValue<FileExtensionAttribute, string>(_fileType)!;
            ImportResult? payload = null;

            _logger.LogInformation($"Extracting field information from file '{FilePath}'");
            
            _logger.LogInformation($"Searching for layer '{_options.LayerName}'");

            // Get the fields (and check geometry etc).
            Task<ImportResult> taskGetFields = GetFields();

            try
            {
                await Task.WhenAll(taskGetFields);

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

            _logger.LogInformation("Converting " + fileExtension + " file to JSON file 'w_feature-collection.json'");

            // Conversion starts only after the fields were read; a failed read has already thrown
            // above.
            Task<ImportResult> taskConvertToJSON = ConvertToGeoJSON();

            try
            {
                await Task.WhenAll(taskConvertToJSON);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. " + ex.Message, ex);
            }

            // Exit if gets and converts fail
            if (!taskGetFields.Result.Success
                || !taskConvertToJSON.Result.Success
                || taskGetFields.Status == TaskStatus.Faulted)
            {
                throw new Exception($"Failed to convert {fileExtension} file '{FilePath}' to JSON file. " +
                        $"{taskGetFields.Result.Message} {taskConvertToJSON.Result.Message}");
            }

            // The field result is kept as the payload; the conversion only adds the path of the
            // GeoJSON file it wrote.
            if (taskGetFields.Status == TaskStatus.RanToCompletion)
            {
                // Get the ft (already have the JSON fc)
                payload!.FeatureCollectionJsonFile = taskConvertToJSON.Result.FeatureCollectionJsonFile;
            }

            // The payload is not null here, because every path that leaves it unset throws
            // earlier.
            return payload!;
        }
        
        /// <summary>
        /// Calls into the helper/worker to get the FeatureType and FeatureCollection, including
        /// the exact field and geometry type lists and whether the geometry is valid.
        /// </summary>
        /// <returns></returns>
        private async Task<ImportResult> GetFields()
        {
            ImportResult importResult = new();

            // LayerName must be set here; Run returns before LoadFile when it is empty.
            Task<GetFileInformationResult> result = _fileWorker.GetFileColumns(FilePath!, _options.LayerName!);

            // Only GeometryNotFoundException leaves this method. Any other exception becomes a
            // result carrying the exception's message.
            try
            {
                await Task.WhenAll(result);

                if (result.Status == TaskStatus.RanToCompletion)
                {
                    GetFileInformationResult fileResult = result.Result;
                    if (fileResult.Success)
                    {
                        FeatureType featureType = GDALWorker.CreateFeatureType(fileResult.FeatureCollection.Alias!, fileResult.FeatureCollection);

                        importResult = new()
                        {
                            Success = fileResult.Success,
                            Message = fileResult.Message != null ? fileResult.Message : "",
                            ImportedFeatureCollection = fileResult.FeatureCollection,
                            ImportedFeatureType = featureType,
                            ProfileJson = null,
                            FeatureCollectionJsonFile = null,
                            FeatureTypeJsonFile = null,
                            ImportedTypesJson = null
                        };
                    }
                    else
                    {
                        importResult = new()
                        {
                            Success = false,
                            Message = (fileResult.Error == null) ? "No message" : fileResult.Error!.Message,
                        };
                    }
                }
                else if (result.Status == TaskStatus.Faulted)
                {
                    importResult.Message = result.Exception!.Message;
                }
            }
            catch (GeometryNotFoundException) { throw; }
            catch (Exception ex)
            {
                importResult.Message = ex.Message;
            }

            return importResult;
        }


        /// <summary>
        /// Do the conversion....
        /// </summary>
        /// <returns></returns>
        private async Task<ImportResult> ConvertToGeoJSON()
        {
            ImportResult importResult = new();

            // The output goes to the import worker's working path, and that same path is returned
            // as FeatureCollectionJsonFile.
            Task<ProcessResult> result = _fileWorker.ConvertToGeoJSON(
                FilePath!,
                _importWorker.WorkingFeatureCollectionPath,
                _options.LayerName);

            try
            {
                await Task.WhenAll(result);

                if (result.Status == TaskStatus.RanToCompletion)
                {
                    ProcessResult conversionResult = result.Result;
                    if (conversionResult.Success)
                    {
                        importResult = new()
                        {
                            Success = conversionResult.Success,
                            Message = (conversionResult.Message != null) ? conversionResult.Message : "",
                            FeatureCollectionJsonFile = _importWorker.WorkingFeatureCollectionPath
                        };
                    }
                    else
                    {
                        importResult = new()
                        {
                            Success = false,
                            Message = (conversionResult.Error == null) ? "No message" : conversionResult.Error!.Message,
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
                importResult.Success = false;
                importResult.Message = ex.Message;
            }

            return importResult;
        }

    }
}
