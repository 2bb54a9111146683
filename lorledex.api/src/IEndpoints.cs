/*
 * Declares one Uri builder per API operation, covering environments, project and dataset
 * definitions and their import, projects, feature types, lists, attachments, feature and
 * transaction reads, feature-collection replication, save, refresh and merge, and queries. Only
 * the signatures are fixed here, so an implementation decides the address layout; callers pick a
 * method by operation and pass the ids and paging values it asks for.
 */
using System;
using lorledex.entities.Enums;

namespace lorledex.api
{
    /// <summary>
    /// Builds request addresses for each environment-scoped resource; every method but
    /// GetEnvironmentsUri takes the environment id first.
    /// </summary>
    public interface IEndpoints
    {
        public Uri GetEnvironmentsUri();
        public Uri GetProjectDefinitionUri(string envId, string projectId);
        public Uri GetDatasetDefinitionUri(string envId, string featureTypeId);
        public Uri GetImportProjectDefinitionUri(string envId);
        public Uri GetImportDatasetDefinitionUri(string envId);
        public Uri GetProjectsUri(string envId);
        public Uri GetUpdateProjectUri(string envId, string projectId);
        /// <summary>
        /// Takes a summary flag, paralleling the GetProfiles overload that accepts one.
        /// </summary>
        public Uri GetFeatureTypesUri(string envId, bool summary);
        public Uri GetSingleFeatureTypeUri(string envId, string featureTypeId);
        public Uri GetSaveFeatureTypeUri(string envId);
        public Uri GetUpdateFeatureTypeUri(string envId, string featureTypeId);
        public Uri GetSingleListUri(string envId, string listId);
        public Uri GetListsUri(string envId);
        public Uri GetAttachmentUri(string envId, string attachmentId);
        /// <summary>
        /// Takes several attachment ids at once, unlike GetAttachmentUri, so one address covers the
        /// whole batch.
        /// </summary>
        public Uri GetAttachmentsUri(string envId, string[] attachmentIds);
        public Uri GetCreateAttachmentUri(string envId);
        public Uri GetUpdateAttachmentUri(string envId, string attachmentId);
        public Uri GetAttachmentMetadataUri(string envId);
        public Uri GetDatasetCountUri(string envId, string featureTypeId);
        /// <summary>
        /// Pages by numeric offset and limit; the WithPreviousId variant below replaces the offset
        /// with a previous feature id.
        /// </summary>
        public Uri GetFeaturesUri(string envId, string featureTypeId, int offset, int limit, bool geoJson);
        public Uri GetFeaturesWithPreviousIdUri(string envId, string featureTypeId, string previousId, int limit, bool geoJson);
        public Uri GetQueryFeaturesUri(string envId, string featureTypeId, int offset, int limit);
        public Uri GetFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit, bool geoJson);
        /// <summary>
        /// Replaces the offset with a pair of previous ids, one for the feature and one for the
        /// transaction.
        /// </summary>
        public Uri GetFeatureTransactionssWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit, bool geoJson);
        public Uri GetQueryFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit);
        public Uri GetQueryFeatureTransactionsWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit);
        /// <summary>
        /// Replication takes mode as a free string, whereas the refresh builders below take a typed
        /// ImportMode.
        /// </summary>
        public Uri GetReplicateFeatureCollectionUri(string envId, string featureTypeId, string mode);
        /// <summary>
        /// Each AndLink variant adds parentFeatureTypeId to its base operation's parameters.
        /// </summary>
        public Uri GetReplicateAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId, string mode);
        public Uri GetDeleteFeatureTypeDatasetUri(string envId, string featureTypeId);
        public Uri GetSaveFeatureCollectionUri(string envId, string featureTypeId);
        public Uri GetSaveAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId);
        public Uri GetRefreshExistingDatasetFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode);
        public Uri GetRefreshExistingDatasetAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string parentFeatureTypeId);
        /// <summary>
        /// ByExternalId variants add an externalIdFieldId to the refresh or merge parameters.
        /// </summary>
        public Uri GetRefreshExistingDatasetByExternalIdFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId);
        public Uri GetRefreshExistingDatasetByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId, string parentFeatureTypeId);
        public Uri GetMergeFeatureCollectionUri(string envId, string featureTypeId);
        public Uri GetMergeAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId);
        public Uri GetMergeByExternalIdFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId);
        public Uri GetMergeByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId, string parentFeatureTypeId);
        public Uri GetQueriesUri(string envId);
        public Uri GetDeleteQueryUri(string envId, string queryId);
    }
}
