/*
 * Works out which dataset, query or project an export names, and turns its features into files the
 * exporters can write. DoPreConversionChecks matches the name against datasets first and then
 * queries, builds the field list with any system fields, and reads the lists needed for display
 * values. ExportDataset has two branches. The KPK branch reads the definition and can route the
 * features through ExportFeatureCollection. The file branch saves the features as GeoJSON,
 * prepares them with GDALWorker and maps each field to its prepared column. Both branches download
 * attachments through DownloadAttachments, whose per-kind methods share Download and add to the
 * same ExportResult. Lookup methods throw on unknown names, while the export and count methods
 * return the exception message as a Result.
 */
namespace lorledex.inout;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lorledex.api;
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using lorledex.entities.Strings;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reads datasets, queries and projects through the data services, pages the features into a
/// GeoJSON file and prepares it, with its attachments, for the exporters' file workers.
/// </summary>
public class ExportWorker : IExportWorker
{
    /// <summary>
    /// Set once in the constructor; each data-service call passes the environment id it works in.
    /// </summary>
    private readonly ILogger<ExportWorker> _logger;
    private readonly IProfileDataService _profileDataService;
    private readonly IQueryDataService _queryDataService;
    private readonly IProjectDataService _projectDataService;
    private readonly IListDataService _listDataService;
    private readonly IFeatureCollectionDataService _featureCollectionDataService;
    private readonly IAttachmentDownloadWorker _attachmentDownloadWorker;

    public ExportWorker(ILogger<ExportWorker> logger,
        IProfileDataService profileDataService,
        IQueryDataService queryDataService,
        IProjectDataService projectDataService,
        IListDataService listDataService,
        IFeatureCollectionDataService featureCollectionDataService,
        IAttachmentDownloadWorker attachmentDownloadWorker)
    {
        _logger = logger;
        _profileDataService = profileDataService;
        _queryDataService = queryDataService;
        _projectDataService = projectDataService;
        _listDataService = listDataService;
        _featureCollectionDataService = featureCollectionDataService;
        _attachmentDownloadWorker = attachmentDownloadWorker;
    }

    /// <summary>
    /// Finds the dataset named by alias or id, else a query of that name and its dataset, and
    /// resolves the fields (system fields unless excluded) and, for display values, the lists.
    /// Throws when the dataset or a field does not exist.
    /// </summary>
    public async Task<PreExportResult> DoPreConversionChecks(LorledexEnvironment env, FileExportSettings fileExportSettings)
    {
        // The name may be either the alias or the id of a dataset or a query.
        var name = fileExportSettings.Dataset;
        // Copying History here lets later stages know whether the four transaction system fields
        // were added below.
        var result = new PreExportResult { IsTransactionHistory = fileExportSettings.History };

        _logger.LogInformation("Getting datasets for environment '{0}'", env.Alias);
        // GetDatasets sorts by alias, so if one dataset's alias equals another's id, the match
        // earlier in alias order wins.
        var datasets = await GetDatasets(env.Id);
        var dataset = datasets.FirstOrDefault(ds => ds.Alias == name || ds.Id == name);
        if (dataset == null)
        {
            // Queries are fetched only when no dataset matches, so a dataset always wins over a
            // query with the same name.
            var query = (await GetQueries(env.Id)).FirstOrDefault(q => q.Alias == name || q.Id == name);
            if (query != null)
            {
                // The query's parent is looked up in the datasets already fetched; if it is not
                // there, dataset stays null and the check below throws with the query's name.
                dataset = datasets.FirstOrDefault(ds => ds.Id == query.ParentFeatureTypeId);
                result.IsQuery = true;
                result.Query = query;
                // The query expression becomes the export filter, so only the query's features are
                // exported from its parent dataset.
                result.ExportFilter = query.QueryExpression;
            }
        }
        if (dataset == null)
        {
            throw new Exception($"dataset '{name}' does not exist");
        }
        result.Item = dataset;

        // System fields are exported like dataset fields, and --fields may name them too.
        var fields = new List<Field>(dataset.GetAssociatedObject().Fields ?? new List<Field>());
        if (!fileExportSettings.ExcludeSysFields)
        {
            // There are seven base system fields, and History adds four more for eleven. Only
            // _created, _modified, _sync_date and _changed are typed DateTime; the rest, such as
            // _changed_by, are Text.
            var systemFields = new List<string> { "_id", "_created", "_created_by", "_modified", "_modified_by", "_sync_date", "_parent_id" };
            if (fileExportSettings.History)
            {
                systemFields.AddRange(new[] { "_trans_id", "_changed", "_changed_by", "_change_type" });
            }
            fields.AddRange(systemFields.Select(f => new Field
            {
                Id = f,
                FieldName = f,
                DataType = f == "_created" || f == "_modified" || f == "_sync_date" || f == "_changed" ? FieldDataTypes.DateTime : FieldDataTypes.Text
            }));
        }

        // The requested fields keep their order; the first unknown name stops the export.
        result.ExportFields = !fileExportSettings.HasExportFieldNames ? fields : fileExportSettings.Fields.Select(fieldName =>
            fields.FirstOrDefault(f => f.FieldName == fieldName) ?? throw new Exception($"Field '{fieldName}' does not exist in dataset '{dataset.Alias}'")).ToList();

        // Lists are read only for Display or Both, and only for fields in ExportFields, so a list
        // field left out by --fields triggers no request. Distinct means three fields sharing one
        // list cost one GetList call.
        if (fileExportSettings.ListValue == ExportListAliasEnum.Display || fileExportSettings.ListValue == ExportListAliasEnum.Both)
        {
            var lists = new List<ListDTO>();
            foreach (var listId in result.ExportFields.Where(f => !string.IsNullOrEmpty(f.ListId)).Select(f => f.ListId).Distinct())
            {
                // The lists are awaited one after another, so requests go out one at a time in
                // field order.
                lists.Add(await _listDataService.GetList(env.Id, listId));
            }
            result.Lists = lists;
        }

        return result;
    }

    public async Task<List<KDataset>> GetDatasets(string envId)
    {
        // Sorting by alias fixes which dataset FirstOrDefault picks wherever callers match by
        // alias or id.
        var featureTypes = await _profileDataService.GetProfiles(envId, default);
        return featureTypes.OrderBy(o => o.Alias).Select(ft => new KDataset(ft)).ToList();
    }

    public async Task<List<KQuery>> GetQueries(string envId)
    {
        var queries = await _queryDataService.GetQueries(envId);
        // A null answer from the service is treated as no queries.
        return (queries ?? new List<Query>()).Select(q => new KQuery(q)).ToList();
    }

    public async Task<List<ICatalogueItem>> GetDatasetsByIdOrAlias(LorledexEnvironment env, IEnumerable<string> datasets)
    {
        var all = await GetDatasets(env.Id);
        // The result keeps the requested order and throws at the first unknown name; a name given
        // twice yields the same dataset twice.
        return datasets.Select(name => all.FirstOrDefault(ds => ds.Id == name || ds.Alias == name) ?? throw new Exception($"dataset '{name}' does not exist")).ToList<ICatalogueItem>();
    }

    public async Task<List<ICatalogueItem>> GetProjectsByIdOrAlias(LorledexEnvironment env, IEnumerable<string> projects)
    {
        var all = await _projectDataService.GetProjects(default, env.Id);
        // Projects are matched in the order the service returns them, and only the matched ones
        // are wrapped in KProject.
        return projects.Select(name => all.FirstOrDefault(p => p.Id == name || p.Alias == name) ?? throw new Exception($"project '{name}' does not exist")).Select(p => new KProject(p)).ToList<ICatalogueItem>();
    }

    public async Task<Result> GetRecordCount(string envId, string featureTypeId)
    {
        // Any failure comes back as a Result built from the exception message instead of being
        // thrown.
        try
        {
            return new Result(await _featureCollectionDataService.GetFeatureCount(envId, featureTypeId, default));
        }
        catch (Exception ex)
        {
            return new Result(ex.Message);
        }
    }

    public async Task<Result> GetDatasetDefinition(string envId, string datasetId)
    {
        try
        {
            return new Result(await _featureCollectionDataService.GetDatasetDefinition(envId, datasetId));
        }
        catch (Exception ex)
        {
            return new Result(ex.Message);
        }
    }

    /// <summary>
    /// File exports: pages the features into GeoJSON, prepares the working file (fields, list
    /// values) and downloads the attachments asked for. KPK: the dataset definition, and the
    /// features and attachments when exportFeatureCollection is set.
    /// </summary>
    public async Task<Result> ExportDataset(ImportExportFileType fileType, string filePath, string envId, ICatalogueItem item, ExportOptions exportDetails, bool exportFeatureCollection, LorledexSettings lorledexSettings)
    {
        try
        {
            var settings = new DatasetExportSettings();
            // The KPK branch skips field preparation and list lookups, and writes any features
            // under ExportTempFolder/<item id>.
            if (fileType == ImportExportFileType.Kpk)
            {
                settings.Definition = await _featureCollectionDataService.GetDatasetDefinition(envId, item.Id);
                if (exportFeatureCollection)
                {
                    var folder = Path.Combine(exportDetails.ExportTempFolder, item.Id);
                    // item.Id is passed as both featureTypeId and dataSetId, so
                    // ExportFeatureCollection applies no query filter here.
                    var featureCollectionResult = await ExportFeatureCollection(fileType, envId, item.Id, item.Id, folder, exportDetails, lorledexSettings);
                    if (!featureCollectionResult.Success)
                    {
                        // The failed result is passed back unchanged so its message reaches the
                        // caller.
                        return featureCollectionResult;
                    }
                    // A successful ExportFeatureCollection carries an ExportResult, which this
                    // cast relies on.
                    settings.ExportResult = (ExportResult)featureCollectionResult.ReturnedValue;
                    settings.FeatureCollectionJsonFile = settings.ExportResult.WorkingFile;
                }
                return new Result(settings);
            }

            // ShapeExporter reads the geometry types back from the options after this call.
            exportDetails.AllowedGeometryTypes = (item as KDataset)?.GetAssociatedObject().AllowedGeometryTypes;
            _logger.LogInformation("Reading features of '{0}'", item.Alias);
            // The options' filter and history flag decide which features, and whether history
            // rows, go into the GeoJSON file.
            settings.FeatureCollectionJsonFile = await _featureCollectionDataService.SaveFeatureCollectionAsGeoJsonFile(envId, item.Id, exportDetails.ExportFilter, exportDetails.IsTransactionHistory);

            // The fields are materialised once because the preparation, the lookup worker and the
            // loop below each enumerate them.
            var fields = exportDetails.OrderedFields.ToArray();
            // None is mapped to Unique, so preparation always gets Unique, Display or Both; for
            // example, None becomes Unique and Display stays Display.
            var listOption = exportDetails.ExportListOption == ExportListAliasEnum.None ? ExportListAliasEnum.Unique : exportDetails.ExportListOption;
            // The working file is named after the target: a filePath of out/roads.shp gives
            // roads.json inside the temp folder.
            var preparation = GDALWorker.prepareForExport(settings.FeatureCollectionJsonFile, exportDetails.ExportTempFolder,
                Path.GetFileNameWithoutExtension(filePath) + ".json", fields, new ListLookUpWorker(fields, exportDetails.ProfileLists), listOption);

            // The file workers select the columns by FieldName; renamed and display-value
            // columns are read from their prepared names.
            var includeLists = new List<Field>();
            var transformationOptions = new List<FieldTransformationOptions>();
            // Array and Virtual fields get no column and no transformation here.
            foreach (var field in fields.Where(f => f.DataType != FieldDataTypes.Array && f.DataType != FieldDataTypes.Virtual))
            {
                // List aliases are matched by FieldName, while the renamed-column map below is
                // keyed by field id.
                var listAlias = preparation.ListPropertyAliases.FirstOrDefault(a => a.PropertyName == field.FieldName);
                // With Display and a list alias, the column is read from the list property.
                // Otherwise a renamed id from the map is used. Otherwise the name is null, and the
                // field is read under its FieldName with no transformation. With Both, the source
                // column takes the map's name and the display column is added separately.
                var preparedName = listAlias != null && listOption == ExportListAliasEnum.Display ? listAlias.ListPropertyName
                    : preparation.ExportPropertiesIdsMap.ContainsKey(field.Id) ? preparation.ExportPropertiesIdsMap[field.Id] : null;
                includeLists.Add(field);
                if (preparedName != null)
                {
                    // SkipCast is set for every list field, including Unique and Both, where the
                    // name came from the id map.
                    transformationOptions.Add(new FieldTransformationOptions { Field = field, PreparedFieldName = preparedName, SkipCast = listAlias != null });
                }
                if (listAlias != null && listOption == ExportListAliasEnum.Both)
                {
                    // With Both, a Text column named after the list property follows its source
                    // field, so a list field F produces [F, F's list property] in IncludeLists.
                    includeLists.Add(new Field { Id = listAlias.ListPropertyName, FieldName = listAlias.ListPropertyName, DataType = FieldDataTypes.Text });
                }
            }

            settings.ExportResult = new ExportResult
            {
                WorkingFile = preparation.WorkingFile,
                WorkingFolder = preparation.WorkingFolder,
                IncludeLists = includeLists,
                TransformationOptions = transformationOptions.ToArray(),
                ArrayPropertyResults = preparation.ArrayPropertyResults
            };
            // Attachments go into the target file's folder without JSON output, and each side file
            // takes the target's extension.
            await DownloadAttachments(settings.ExportResult, envId, filePath, Path.GetDirectoryName(filePath), false, exportDetails, lorledexSettings);

            return new Result(settings);
        }
        catch (Exception ex)
        {
            // Any exception, including one from preparation or a download, becomes a Result
            // holding its message.
            return new Result(ex.Message);
        }
    }

    /// <summary>
    /// Writes the features of featureTypeId (filtered by the query when dataSetId names one) to
    /// filePath/dataSetId.json with its attachment files, for a KPK package.
    /// </summary>
    public async Task<Result> ExportFeatureCollection(ImportExportFileType fileType, string envId, string featureTypeId, string dataSetId, string filePath, ExportOptions exportDetails, LorledexSettings lorledexSettings)
    {
        try
        {
            // The dataset's full field list is prepared here, not the fields chosen in the export
            // options.
            var dataset = (await GetDatasets(envId)).FirstOrDefault(ds => ds.Id == featureTypeId) ?? throw new Exception($"dataset '{featureTypeId}' does not exist");
            // A filter is looked up only when the two ids differ; if dataSetId names no query, the
            // filter is null and every feature is exported.
            var filter = featureTypeId == dataSetId ? null : (await GetQueries(envId)).FirstOrDefault(q => q.Id == dataSetId)?.QueryExpression;
            // History is always false here, so KPK feature files hold current rows only.
            var inFile = await _featureCollectionDataService.SaveFeatureCollectionAsGeoJsonFile(envId, featureTypeId, filter, false);

            // The output is named dataSetId.json, and filePath serves as both its folder and the
            // preparation's temp folder.
            var preparation = PrepareForReplicate(inFile, Path.Combine(filePath, dataSetId + ".json"), filePath, dataset.GetAssociatedObject().Fields.ToArray());
            var exportResult = new ExportResult
            {
                WorkingFile = preparation.WorkingFile,
                WorkingFolder = preparation.WorkingFolder,
                ArrayPropertyResults = preparation.ArrayPropertyResults
            };
            // The attachment files sit outside the data folder, which the KPK writer deletes
            // once the data is packed.
            await DownloadAttachments(exportResult, envId, Path.Combine(exportDetails.ExportTempFolder, dataSetId + ".json"), exportDetails.ExportTempFolder, true, exportDetails, lorledexSettings);
            // Download named each side file <field working file name>.json in ExportTempFolder,
            // beside ExportTempFolder/dataSetId.json. Each is filled with a copy of its field's
            // working file, overwriting any earlier copy. Every export was created from an
            // ArrayPropertyResult with the same PropertyName, so First finds a match.
            foreach (var export in exportResult.PhotoExports.Concat(exportResult.DocumentExports).Concat(exportResult.SignatureExports))
            {
                File.Copy(exportResult.ArrayPropertyResults.First(a => a.PropertyName == export.PropertyName).WorkingFile, export.FileName, true);
            }

            return new Result(exportResult);
        }
        catch (Exception ex)
        {
            return new Result(ex.Message);
        }
    }

    public Task DownloadPhotos(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> photoFields,
                        string destinationFilePath, string photosFolder, bool excludePhotoFooter, LorledexSettings lorledexSettings,
                        CancellationToken token, IProgress<string> progressHandler)
    {
        // This short overload always uses a subfolder per field and no JSON output.
        return DownloadPhotos(exportResult, envId, photoFields, destinationFilePath, photosFolder, true, false, excludePhotoFooter, lorledexSettings, token, progressHandler);
    }

    public async Task DownloadPhotos(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> photoFields,
                        string destinationFilePath, string photosFolder,
                        bool createFieldSubFolder, bool saveAsJson, bool excludePhotoFooter,
                        LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler)
    {
        // PhotoResult is replaced on each call, while PhotoExports gains one entry per field on
        // every call.
        exportResult.PhotoResult = await Download(exportResult.PhotoExports, envId, photoFields, destinationFilePath, photosFolder, createFieldSubFolder, saveAsJson, excludePhotoFooter, lorledexSettings, token, progressHandler);
    }

    public Task DownloadDocuments(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> documentFields,
                        string destinationFilePath, string documentsFolder, LorledexSettings lorledexSettings,
                        CancellationToken token, IProgress<string> progressHandler)
    {
        // This short overload always uses a subfolder per field and no JSON output.
        return DownloadDocuments(exportResult, envId, documentFields, destinationFilePath, documentsFolder, true, false, lorledexSettings, token, progressHandler);
    }

    public async Task DownloadDocuments(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> documentFields,
                        string destinationFilePath, string documentsFolder,
                        bool createFieldSubFolder, bool saveAsJson,
                        LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler)
    {
        // The footer flag is always false for documents.
        exportResult.DocumentResult = await Download(exportResult.DocumentExports, envId, documentFields, destinationFilePath, documentsFolder, createFieldSubFolder, saveAsJson, false, lorledexSettings, token, progressHandler);
    }

    public Task DownloadSignatures(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> signatureFields,
                            string destinationFilePath, string signatureFolder, LorledexSettings lorledexSettings,
                            CancellationToken token, IProgress<string> progressHandler)
    {
        // This short overload always uses a subfolder per field and no JSON output.
        return DownloadSignatures(exportResult, envId, signatureFields, destinationFilePath, signatureFolder, true, false, lorledexSettings, token, progressHandler);
    }

    public async Task DownloadSignatures(ExportResult exportResult, string envId, IEnumerable<ArrayPropertyResult> signatureFields,
                            string destinationFilePath, string signatureFolder,
                            bool createFieldSubFolder, bool saveAsJson,
                            LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler)
    {
        // SignatureResult is replaced on each call, while SignatureExports gains one entry per
        // field on every call.
        exportResult.SignatureResult = await Download(exportResult.SignatureExports, envId, signatureFields, destinationFilePath, signatureFolder, createFieldSubFolder, saveAsJson, false, lorledexSettings, token, progressHandler);
    }

    public ExportPreparationResult PrepareForReplicate(string inFile, string outFile, string exportTempFolder, Field[] exportFields)
    {
        // Only the file name of outFile is used; for /a/b/ds.json that is ds.json, and its folder
        // part is dropped in favour of exportTempFolder.
        return GDALWorker.prepareForReplicate(inFile, exportTempFolder, Path.GetFileName(outFile), exportFields);
    }

    /// <summary>
    /// Downloads the photo, document and signature fields the options ask for into folder.
    /// </summary>
    private async Task DownloadAttachments(ExportResult exportResult, string envId, string destinationFilePath, string folder, bool saveAsJson, ExportOptions exportDetails, LorledexSettings lorledexSettings)
    {
        // Null array results count as none, so each requested kind gets a successful result with
        // no log files.
        var fields = exportResult.ArrayPropertyResults ?? new ArrayPropertyResult[0];
        // Photos, documents and signatures run in that order, each after the previous finishes,
        // with no cancellation and no progress handler.
        if (exportDetails.SavePhotos)
        {
            await DownloadPhotos(exportResult, envId, fields.Where(f => f.FieldInputType == FieldInputTypes.Photo), destinationFilePath, folder, true, saveAsJson, exportDetails.ExcludePhotoFooter, lorledexSettings, CancellationToken.None, null);
        }
        if (exportDetails.SaveDocuments)
        {
            await DownloadDocuments(exportResult, envId, fields.Where(f => f.FieldInputType == FieldInputTypes.Document), destinationFilePath, folder, true, saveAsJson, lorledexSettings, CancellationToken.None, null);
        }
        if (exportDetails.SaveSignatures)
        {
            await DownloadSignatures(exportResult, envId, fields.Where(f => f.FieldInputType == FieldInputTypes.Signature), destinationFilePath, folder, true, saveAsJson, lorledexSettings, CancellationToken.None, null);
        }
    }

    /// <summary>
    /// Downloads each field's attachments into folder (or folder/&lt;file&gt;_&lt;field&gt;) and
    /// records where its side file goes: beside destinationFilePath, named &lt;file&gt;_&lt;field&gt;.
    /// </summary>
    private async Task<AttachmentResult> Download(List<ExportAttachmentFieldResult> exports, string envId, IEnumerable<ArrayPropertyResult> fields,
                        string destinationFilePath, string folder, bool createFieldSubFolder, bool saveAsJson, bool excludePhotoFooter,
                        LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler)
    {
        // The result starts as successful, and one failed field makes it false. LogFolder is null
        // when the log file is excluded, and that null is what the download worker receives.
        var result = new AttachmentResult { Success = true, LogFolder = lorledexSettings.ExcludeLogFile ? null : lorledexSettings.LogFolder, LogFilenames = new List<string>() };
        foreach (var field in fields)
        {
            // One name serves both the subfolder and the side file, so a working file
            // photos_a.json gives folder/photos_a and photos_a plus the destination's extension.
            var name = Path.GetFileNameWithoutExtension(field.WorkingFile);
            var downloadFolder = createFieldSubFolder ? Path.Combine(folder, name) : folder;
            // Progress is reported as the integer followed by a percent sign; a null
            // progressHandler reports nothing.
            var download = await _attachmentDownloadWorker.DownloadAttachments(envId, field, downloadFolder, saveAsJson, excludePhotoFooter, result.LogFolder, token,
                new Progress<Tuple<DownloadAttachmentResult, int>>(p => progressHandler?.Report($"{p.Item2}%")));
            // Entries are appended to the list the caller passed in, which is one of the
            // ExportResult's attachment lists.
            exports.Add(new ExportAttachmentFieldResult
            {
                PropertyName = field.PropertyName,
                FileName = Path.Combine(Path.GetDirectoryName(destinationFilePath), name + Path.GetExtension(destinationFilePath)),
                AttachmentsFolder = downloadFolder,
                DownloadResult = download
            });
            // The &= keeps Success false once any field fails, failure counts add up across
            // fields, and one log name is added per field.
            result.Success &= download.Success;
            result.FailureCount += download.AttachmentFailureCount;
            result.LogFilenames.Add(download.LogFilename);
        }
        return result;
    }

    /// <summary>
    /// Display values of the list fields, by field id, from the lists read in the pre-checks.
    /// </summary>
    private class ListLookUpWorker : IListLookUpWorker
    {
        /// <summary>
        /// Keys are field ids, not list ids, so two fields sharing one list get an entry each.
        /// </summary>
        private readonly Dictionary<string, ListDTO> _lists = new Dictionary<string, ListDTO>();

        public ListLookUpWorker(IEnumerable<Field> fields, IEnumerable<ListDTO> lists)
        {
            foreach (var field in fields)
            {
                // With no lists nothing is added, and null entries are skipped; if two lists share
                // an id, the first one is used.
                var list = lists?.FirstOrDefault(l => l != null && l.Id == field.ListId);
                if (list != null)
                {
                    _lists[field.Id] = list;
                }
            }
        }

        public bool HasLookUp(string id)
        {
            return _lists.ContainsKey(id);
        }

        public object LookUp(string id, object value)
        {
            // Only ids for which HasLookUp is true have an entry, and any other id makes the
            // indexer throw KeyNotFoundException. The value is compared as a string, so 3 matches
            // an item whose Value is "3". No match or null Items gives null.
            return _lists[id].Items?.FirstOrDefault(i => i.Value == value?.ToString())?.Alias;
        }
    }
}
