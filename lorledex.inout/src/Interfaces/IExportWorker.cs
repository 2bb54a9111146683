using lorledex.api.Entities;
using lorledex.api;
using lorledex.entities;
using lorledex.entities.Interfaces;
using lorledex.entities.Enums;

namespace lorledex.inout.Interfaces;

/// <summary>
/// Methods to export data from Lorledex and write them to storage.
/// </summary>
public interface IExportWorker
{
    #region Prior to Export

    /// <summary>
    /// Check project and dataset when applicable for allowed and restricted exports.
    /// </summary>
    /// <param name="env">Lorledex Environment</param>
    /// <param name="fileExportSettings">Export record, chosen fields, chosen filter</param>
    /// <returns>Payload Result</returns>
    Task<lorledex.api.Entities.PreExportResult> DoPreConversionChecks(LorledexEnvironment env, FileExportSettings fileExportSettings);

    #endregion


    #region Get Catalogue and Queries

    /// <summary>
    /// Retrieves all datasets defined in a Lorledex Environment.
    /// Only accessible with Lorledex Account's Authorisation Code.
    /// </summary>
    /// <param name="envId">the environment Id</param>
    /// <returns>List of datasets, each with Id, Alias, Name</returns>
    Task<List<lorledex.api.Entities.KDataset>> GetDatasets(string envId);

    /// <summary>
    /// Retrieves all queries of a Lorledex Environment.
    /// </summary>
    /// <param name="envId">id or alias of environment</param>
    Task<List<lorledex.api.Entities.KQuery>> GetQueries(string envId);

    /// <summary>
    /// Retrieves datasets from Lorledex with a list of datasets' Aliases or Ids
    /// Does not include "+" (union) and "-" (subtract) datasets.
    /// </summary>
    /// <param name="env">Lorledex environment id</param>
    /// <param name="datasets">List of Datasets in Lorledex</param>
    /// <returns>List of datasets with Id, Alias and Name. The request was successful only if the counts match.</returns>
    Task<List<ICatalogueItem>> GetDatasetsByIdOrAlias(LorledexEnvironment env, IEnumerable<string> datasets);

    /// <summary>
    /// Retrieves projects from Lorledex with a list of datasets' Aliases or Ids
    /// Does not include "+" (union) and "-" (subtract) datasets.
    /// </summary>
    /// <param name="env">the Id of the environment</param>
    /// <param name="projects">List of Projects in Lorledex</param>
    /// <returns>List of projects with Id, Alias and Name.</returns>
    Task<List<ICatalogueItem>> GetProjectsByIdOrAlias(LorledexEnvironment env, IEnumerable<string> projects);

    #endregion

    #region Get RecordCount

    /// <summary>
    /// Retrieves the number of features in a dataset.
    /// </summary>
    /// <param name="envId">Id or Alias of the Environment</param>
    /// <param name="featureTypeId">project or dataset id</param>
    /// <returns>The Result object with Success or Error Message.</returns>
    Task<Result> GetRecordCount(string envId, string featureTypeId);

    #endregion

    #region Export Project (FeatureCollection) from Cougar to a file
    /// <summary>
    /// Export data or feature collections from Lorledex and write them to a GeoJSON file.
    /// </summary>
    /// <param name="fileType">exported file type</param>
    /// <param name="filePath">full path of export file</param>
    /// <param name="envId">id of environment</param>
    /// <param name="item">a Lorledex Project or Dataset</param>
    /// <returns>Result of export operation</returns>
    Task<Result> ExportDataset(ImportExportFileType fileType, string filePath, string envId, ICatalogueItem item, ExportOptions exportDetails, bool exportFeatureCollection, LorledexSettings lorledexSettings);

    /// <summary>
    /// Export dataset definition from Lorledex.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="datasetId">the Id of the dataset</param>
    /// <returns>Result of export operation</returns>
    Task<Result> GetDatasetDefinition(string envId, string datasetId);
    #endregion

    #region Export Feature Collection
    /// <summary>
    /// Export of feature collecion of specific project from Cougar to a file
    /// </summary>
    /// <param name="fileType">exported file type</param>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of requested feature type</param>
    Task<Result> ExportFeatureCollection(ImportExportFileType fileType, string envId, string featureTypeId, string dataSetId, string filePath, ExportOptions exportDetails, LorledexSettings lorledexSettings);
    #endregion

    #region Download Attachments

    #region Photo
        /// <summary>
        /// Writes the photo attachments of exported features under photosFolder and reports
        /// progress as text. This overload takes no subfolder or JSON options.
        /// </summary>
        Task DownloadPhotos(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> photoFields,
                            string destinationFilePath, string photosFolder, bool excludePhotoFooter, LorledexSettings lorledexSettings,
                            CancellationToken token, IProgress<string> progressHandler);

        /// <summary>
        /// createFieldSubFolder gives each photo field its own subfolder. saveAsJson and
        /// excludePhotoFooter control how each photo is written, as in IAttachmentDownloadWorker.
        /// </summary>
        Task DownloadPhotos(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> photoFields,
                            string destinationFilePath, string photosFolder,
                            bool createFieldSubFolder, bool saveAsJson, bool excludePhotoFooter,
                            LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler);

#endregion Photo

    #region Document
    /// <summary>
    /// Writes the document attachments of exported features under documentsFolder. This overload
    /// has no footer option because the footer applies only to photos.
    /// </summary>
    Task DownloadDocuments(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> documentFields,
                            string destinationFilePath, string documentsFolder, LorledexSettings lorledexSettings,
                            CancellationToken token, IProgress<string> progressHandler);

        /// <summary>
        /// The options overload. createFieldSubFolder separates documents by field, and saveAsJson
        /// picks JSON output instead of the raw content.
        /// </summary>
        Task DownloadDocuments(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> documentFields,
                            string destinationFilePath, string documentsFolder,
                            bool createFieldSubFolder, bool saveAsJson,
                            LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler);

#endregion Document

    #region Signature
        /// <summary>
        /// Writes the signature attachments of exported features under signatureFolder, and reports
        /// progress through progressHandler.
        /// </summary>
        Task DownloadSignatures(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> signatureFields,
                                string destinationFilePath, string signatureFolder, LorledexSettings lorledexSettings,
                                CancellationToken token, IProgress<string> progressHandler);

        /// <summary>
        /// The options overload. It has the same subfolder and JSON switches as the document
        /// overload.
        /// </summary>
        Task DownloadSignatures(ExportResult exportResult, string envId, IEnumerable<lorledex.api.Entities.ArrayPropertyResult> signatureFields,
                                string destinationFilePath, string signatureFolder,
                                bool createFieldSubFolder, bool saveAsJson,
                                LorledexSettings lorledexSettings, CancellationToken token, IProgress<string> progressHandler);
#endregion Signature
    #endregion Download Attachments

    #region For Replicate External
    /// <summary>
    /// Merges data from New Table with Original Field Mappings and replaced Expression column (if any) with a new column (after pre-prep stage).
    /// </summary>
    /// <param name="inFile">GeoJSON file to be processed</param>
    /// <param name="outFile">New generated GeoJSON file</param>
    /// <param name="exportFields">Merges data from New Table with Original Field Mappings and replaced Expression column (if any) with a new column (after pre-prep stage)</param>
    /// <returns>The Replicate External Result</returns>
    ExportPreparationResult PrepareForReplicate(string inFile, string outFile, string exportTempFolder, lorledex.api.Entities.Field[] exportFields);
    #endregion
}
