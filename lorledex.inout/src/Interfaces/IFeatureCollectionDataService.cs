using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace lorledex.inout.Interfaces;

/// <summary>
/// Connects the Cougar REST API with feature context operations
/// </summary>
public interface IFeatureCollectionDataService
{
    #region Methods - READ

    /// <summary>
    /// Gets estimation of feature count of a specific Project (FeatureTypeId).
    /// </summary>
    /// <param name="envId">Lorledex Environment Id</param>
    /// <param name="featureTypeId">Lorledex Project Id</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Total count of features in dataset.</returns>
    Task<int> GetFeatureCount(string envId, string featureTypeId, CancellationToken token);
    #endregion

    #region Methods - CREATE
    /// <summary>
    /// Uses Cougar's recordLoader to import features from a GeoJSON file
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of project</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing feature collection to save</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> Create(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath);

    /// <summary>
    /// Creates a feature into a given context, linking it to a given parent
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of project</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing feature collection to save</param>
    /// <param name="linkParentId">Id of parent feature</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> CreateAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, string linkParentId);
    #endregion

    #region Methods - MODIFY 

    /// <summary>
    /// Reloads (Refreshes) all features of a project (featureTypeId) using features in a GeoJSON file and recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of dataset/project to refresh</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> RefreshExistingDataset(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode);


    /// <summary>
    /// Reloads (Refreshes) all features of a feature type (project) using features in a GeoJSON file and recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of dataset/project to refresh</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <param name="mode">Merge mode</param>
    /// <param name="externalIdFieldId">External Id field Id in dataset/project</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> RefreshExistingDatasetByExternalId(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string externalIdFieldId);

    /// <summary>
    /// Refreshes all features of a feature type (project) using features in a GeoJSON file (with the given parent id) and recordLoader
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of dataset/project to refresh</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="parentFeatureTypeId">Id of parent feature</param>
    /// <param name="mode">Merge mode</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> RefreshExistingDatasetAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string parentFeatureTypeId);

    /// <summary>
    /// Refreshes all features of a feature type (project) using features in a GeoJSON file (with the given parent id) and recordLoader
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of dataset/project to refresh</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <param name="mode">Merge mode</param>
    /// <param name="externalIdFieldId">External Id field Id in dataset/project</param>
    /// <param name="parentFeatureTypeId">Id of parent feature</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> RefreshExistingDatasetByExternalIdAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, ImportMode mode, string externalIdFieldId, string parentFeatureTypeId);


    /// <summary>
    /// Merges all features of a project (featureTypeId) in a GeoJSON file into Lorledex using recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of dataset/project to merge</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to merge</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> Merge(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath);

    /// <summary>
    /// Merges all features of a project in a GeoJSON file into Lorledex using recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of project to merge</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <param name="externalIdFieldId">External Id field Id in dataset/project</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> MergeByExternalId(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, string externalIdFieldId);

    /// <summary>
    /// Merges all features of a project in a GeoJSON file (with the given parent id) into Lorledex using recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of project to merge</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <param name="parentFeatureTypeId">Id of parent feature</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> MergeAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, string parentFeatureTypeId);

    /// <summary>
    /// Merges all features of a project in a GeoJSON file (with the given parent id) into Lorledex using recordLoader.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of project to merge</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="importLogFilePath">The log file path</param>
    /// <param name="externalIdFieldId">External Id field Id in dataset/project</param>
    /// <param name="parentFeatureTypeId">Id of parent feature</param>
    /// <returns>The result of the operation</returns>
    Task<ResultBase> MergeByExternalIdAndLinkToParent(string envId, string featureTypeId, string featureCollectionJsonFile, string importLogFilePath, string externalIdFieldId, string parentFeatureTypeId);

    /// <summary>
    /// Saves a dataset definition as the definition of a specific project in a Lorledex environment.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureType">Updated FeatureType object wtih project definition</param>
    Task<SaveResult> SaveFeatureType(string envId, FeatureType featureType);

    /// <summary>
    /// Updates the dataset definition of a specific project in a Lorledex environment.
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureType">Updated FeatureType object wtih project definition</param>
    Task<SaveResult> UpdateFeatureType(string envId, FeatureType featureType);

    #endregion

    #region Methods - GET FeatureCollection
    /// <summary>
    /// Export of specific project to a GeoJSON file
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of requested feature type</param>
    /// <param name="filter">Filter to use when exporting</param>
    /// <param name="isTransactionHistory">True if Transaction History is what we're exporting.</param>
    Task<string> SaveFeatureCollectionAsGeoJsonFile(string envId, string featureTypeId, Expression? filter, bool isTransactionHistory);

    /// <summary>
    /// Save dataset definition of a specific project to a JSON file
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="datasetDefinition">Dataset definition of a project</param>
    Task<ResultBase> SaveDatasetDefinition(string envId, DatasetDefinitionWrapper datasetDefinition);

    /// <summary>
    /// Export dataset definition of a specific project
    /// </summary>
    /// <param name="envId">id of environment</param>
    /// <param name="featureTypeId">Id of requested feature type</param>
    Task<DatasetDefinitionWrapper?> GetDatasetDefinition(string envId, string featureTypeId);
    #endregion

    #region Replication
    /// <summary>
    /// Create or Update Project in Variable Tool.
    /// </summary>
    /// <param name="envId">Id of environment</param>
    /// <param name="featureType">Project</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="replicationType">Type of replication to perform.</param>
    /// <returns>The result of the operation</returns>
    Task<SaveResult> ReplicateFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType);

    /// <summary>
    /// Create or Update Project in Variable Tool and remains linked to parent
    /// </summary>
    /// <param name="envId">Id of environment</param>
    /// <param name="featureType">Project</param>
    /// <param name="featureCollectionJsonFile">The GeoJSON file containing the collection of features to reload/refresh</param>
    /// <param name="replicationType">Type of replication to perform.</param>
    /// <param name="linkParentId">Id of parent feature</param>
    /// <returns>The result of the operation</returns>
    Task<SaveResult> ReplicateAndLinkFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType, string linkParentId);


    /// <summary>
    /// Create or Update Project in Variable Tool.
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="featureType">The updates of the project to save</param>
    /// <param name="featureCollectionJsonFile">The features to save</param>
    /// <param name="replicationType">Replication type.</param>
    /// <param name="linkParentId">The parent identifier.</param>
    /// <returns>The result of the operation</returns>
    Task<SaveResult> ReplicateFeatureCollection(string envId, FeatureType featureType, string featureCollectionJsonFile, ReplicationMode replicationType, string linkParentId);
    #endregion
}
