#region

using lorledex.api;
using lorledex.api.Entities;
using lorledex.api.Enums;
using lorledex.api.Repositories;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace lorledex.Workers.Import;

/// <summary>
/// Imports a KPK package, the reverse of KpkExporter: the dataset or project definitions are saved
/// to the environment, then the records of each dataset are replicated keeping their ids, and then
/// the attachments are uploaded.
/// </summary>
public class KpkImporter : IImporter
{
    /// <summary>
    /// Logger
    /// </summary>
    private readonly ILogger<KpkImporter> _logger;

    /// <summary>
    /// Package File Worker
    /// </summary>
    private readonly IKpkFileWorker _kpkFileWorker;

    /// <summary>
    /// Generic Importer
    /// </summary>
    private readonly IImportWorker _importWorker;

    private readonly IFeatureCollectionDataService _featureCollectionDataService;
    private readonly IProjectDataService _projectDataService;
    private readonly IProfileDataService _profileDataService;
    private readonly IAttachmentUploadWorker _attachmentUploadWorker;

    /// <summary>
    /// Lorledex Settings from command line
    /// </summary>
    private readonly LorledexSettings _settings;

    /// <summary>
    /// Lorledex Environment
    /// </summary>
    private LorledexEnvironment _environment;

    #region Property Getters

    public ImportExportFileType FileType => ImportExportFileType.Kpk;

    /// <summary>
    /// FilePath to file being imported from Lorledex Command Line Settings
    /// </summary>
    public string FilePath => _settings?.File;

    /// <summary>
    /// Lorledex Enviroment
    /// </summary>
    public string EnvironmentId => _environment?.Id;
    #endregion Property Getters

    public KpkImporter(
        ILogger<KpkImporter> logger,
        IKpkFileWorker kpkFileWorker,
        IImportWorker importWorker,
        IFeatureCollectionDataService featureCollectionDataService,
        IProjectDataService projectDataService,
        IProfileDataService profileDataService,
        IAttachmentUploadWorker attachmentUploadWorker,
        IOptions<LorledexSettings> settings
        )
    {
        _logger = logger;
        _kpkFileWorker = kpkFileWorker;
        _importWorker = importWorker;
        _featureCollectionDataService = featureCollectionDataService;
        _projectDataService = projectDataService;
        _profileDataService = profileDataService;
        _attachmentUploadWorker = attachmentUploadWorker;
        _settings = settings.Value;
    }

    /// <summary>
    /// Definitions first, then records, then attachments. Any failed definition or record import
    /// throws; failed attachments are only logged.
    /// </summary>
    public async Task Run(LorledexEnvironment env)
    {
        // Set Environment
        _environment = env;

        // 1. Load the package: definitions and data files
        _logger.LogInformation($"Loading KPK file '{FilePath}'");
        var payload = await _kpkFileWorker.Load(FilePath, new Progress<string>(message => _logger.LogInformation(message)));

        // 2. Save the definitions: the datasets (a project's own among them) before the projects
        var projectDefinitions = payload.Definitions.ProjectDefinitions ?? Enumerable.Empty<ProjectDefinitionWrapper>();
        var datasetDefinitions = (payload.Definitions.DatasetDefinitions ?? Enumerable.Empty<DatasetDefinitionWrapper>())
            .Concat(projectDefinitions.SelectMany(project => project.Datasets ?? Enumerable.Empty<DatasetDefinitionWrapper>()));
        foreach (var datasetDefinition in datasetDefinitions)
        {
            _logger.LogInformation($"Saving dataset definition '{datasetDefinition.FeatureType.FeatureType.Alias}'");
            var result = await _featureCollectionDataService.SaveDatasetDefinition(EnvironmentId, datasetDefinition);
            if (!result.Success)
            {
                throw new Exception($"Failed to save dataset definition '{datasetDefinition.FeatureType.FeatureType.Alias}'. {result.Message}");
            }
        }
        foreach (var projectDefinition in projectDefinitions)
        {
            _logger.LogInformation($"Saving project definition '{projectDefinition.Project.Alias}'");
            var result = await _projectDataService.SaveProjectDefinition(EnvironmentId, projectDefinition);
            if (!result.Success)
            {
                throw new Exception($"Failed to save project definition '{projectDefinition.Project.Alias}'. {result.Message}");
            }
        }

        // 3. Replicate the records. Each data file is named by its dataset id; the datasets are
        // read back from the environment, which now holds every definition of the package.
        if (payload.HasData)
        {
            var featureTypes = await _profileDataService.GetProfiles(EnvironmentId, CancellationToken.None);
            var datasets = payload.FeatureCollectionJsonFiles
                .Select(file => new { File = file, FeatureType = featureTypes.FirstOrDefault(ft => ft.Id == Path.GetFileNameWithoutExtension(file)) })
                .Where(item => item.FeatureType != null)
                // Parents before the datasets that link to them.
                .OrderBy(item => item.FeatureType.LinkRules != null && item.FeatureType.LinkRules.Count > 0);
            foreach (var dataset in datasets)
            {
                var hasParent = dataset.FeatureType.LinkRules != null && dataset.FeatureType.LinkRules.Count > 0;
                _logger.LogInformation($"Importing records of dataset '{dataset.FeatureType.Alias}'");
                var result = await _importWorker.Import(EnvironmentId, new KDataset(dataset.FeatureType, dataset.File), FileType, ImportType.EnvironmentImport, hasParent ? ImportFlags.CreateParent : ImportFlags.None);
                if (!result.Success)
                {
                    throw new Exception($"Failed to import records of dataset '{dataset.FeatureType.Alias}'. {result.Message}");
                }
            }
        }

        // 4. Extract and upload the attachments
        await _kpkFileWorker.ExtractAttachments(FilePath, payload, new Progress<Tuple<AttachmentField, int, string>>(progress =>
            _logger.LogDebug($"Extracting {progress.Item3} {progress.Item2} of {progress.Item1.AttachmentCount} ({progress.Item1.FieldName})")));
        var attachmentFields = new[] { payload.PhotoFields, payload.DocumentFields, payload.SignatureFields }
            .Where(fields => fields != null)
            .SelectMany(fields => fields);
        foreach (var attachmentField in attachmentFields)
        {
            _logger.LogInformation($"Uploading attachments of field '{attachmentField.FieldName}'");
            var result = await _attachmentUploadWorker.ReplicateAttachments(EnvironmentId, attachmentField.JsonFile, attachmentField.DataSetId, CancellationToken.None,
                new Progress<Tuple<UploadType, KAttachmentDetails, int>>(progress =>
                    _logger.LogDebug($"{progress.Item1} attachment '{progress.Item2?.SourceFilename}' ({progress.Item3}%)")));
            _logger.LogInformation($"{result.AttachmentUploadSuccessCount} attachment(s) uploaded, {result.AttachmentSkippedCount} skipped, {result.AttachmentFailureCount} failed");
            if (!result.Success)
            {
                _logger.LogError(result.Message);
            }
        }

        // Final cleanup of the extracted package
        if (Directory.Exists(PathHelper.ExportFolder))
        {
            Directory.Delete(PathHelper.ExportFolder, true);
        }

        _logger.LogInformation("Done");
    }
}
