/*
 * Builds the absolute request addresses for a remote HTTP API, one method per operation, and
 * returns them as Uri values without sending anything. Nine private root properties each resolve a
 * fixed absolute path such as /api/projects/ against the injected domain's BaseUri. Every public
 * method then resolves a relative path under one of those roots. Because the roots are
 * expression-bodied, BaseUri is read anew on each call rather than captured in the constructor.
 * Environment and entity identifiers go into paths as given, so callers must pass values that are
 * already usable as path segments.
 */
using lorledex.api.Entities;
using lorledex.entities.Enums;
using lorledex.helper;
namespace lorledex.api;

public class Endpoints : IEndpoints
{
    /// <summary>
    /// Source of BaseUri and the only state the class holds.
    /// </summary>
    readonly ILorledexDomain _lorledexDomain;
    
    private Uri _authUri => new(_lorledexDomain.BaseUri, $"/api/auth/");

    private Uri _packagingUri => new(_lorledexDomain.BaseUri, $"/api/packaging/");

    private Uri _projectsUri => new(_lorledexDomain.BaseUri, $"/api/projects/");

    private Uri _featureTypesUri => new(_lorledexDomain.BaseUri, $"/api/feature-types/");

    private Uri _listsUri => new(_lorledexDomain.BaseUri, $"/api/lists/");

    private Uri _attachmentsUri => new(_lorledexDomain.BaseUri, $"/api/attachments/");

    private Uri _featuresReadUri => new(_lorledexDomain.BaseUri, $"/api/features-read/");

    private Uri _featuresWriteUri => new(_lorledexDomain.BaseUri, $"/api/features-write/");
    
    private Uri _queriesUri => new(_lorledexDomain.BaseUri, $"/api/queries/");
    
    public Endpoints(ILorledexDomain lorledexDomain)
    {
        _lorledexDomain = lorledexDomain;
    }

    public Uri GetEnvironmentsUri()
    {
        // Resolves to /api/auth/api_key on the BaseUri host, the one address here that takes no
        // environment id.
        return new Uri(_authUri, $"api_key");
    }

    public Uri GetProjectDefinitionUri(string envId, string projectId)
    {
        return new Uri(_packagingUri, $"{envId}/packages/project/{projectId}");
    }

    public Uri GetDatasetDefinitionUri(string envId, string featureTypeId)
    {
        // Dataset packages place the feature type id directly after packages, with no segment
        // naming the kind, unlike the project form above.
        return new Uri(_packagingUri, $"{envId}/packages/{featureTypeId}");
    }

    public Uri GetImportProjectDefinitionUri(string envId)
    {
        return new Uri(_packagingUri, $"{envId}/packages/project");
    }

    public Uri GetImportDatasetDefinitionUri(string envId)
    {
        return new Uri(_packagingUri, $"{envId}/packages");
    }

    public Uri GetProjectsUri(string envId)
    {
        return new Uri(_projectsUri, $"{envId}/projects");
    }

    public Uri GetUpdateProjectUri(string envId, string projectId)
    {
        return new Uri(_projectsUri, $"{envId}/projects/{projectId}");
    }

    public Uri GetFeatureTypesUri(string envId, bool summary)
    {
        // With summary true the path ends in feature-types/summary. With false it ends in
        // feature-types/ with nothing after the slash, the same address GetSaveFeatureTypeUri
        // builds.
        return new Uri(_featureTypesUri, $"{envId}/feature-types/{(summary ? "summary" : "")}");
    }

    public Uri GetSingleFeatureTypeUri(string envId, string featureTypeId)
    {
        return new Uri(_featureTypesUri, $"{envId}/feature-types/{featureTypeId}");
    }

    public Uri GetSaveFeatureTypeUri(string envId)
    {
        return new Uri(_featureTypesUri, $"{envId}/feature-types/");
    }

    public Uri GetUpdateFeatureTypeUri(string envId, string featureTypeId)
    {
        // Yields the same address as GetSingleFeatureTypeUri for the same arguments.
        return new Uri(_featureTypesUri, $"{envId}/feature-types/{featureTypeId}");
    }

    public Uri GetQueriesUri(string envId)
    {
        return new Uri(_queriesUri, $"{envId}/queries");
    }
    
    public Uri GetDeleteQueryUri(string envId, string queryId)
    {
        return new Uri(_queriesUri, $"{envId}/queries/{queryId}");
    }

    public Uri GetSingleListUri(string envId, string listId)
    {
        return new Uri(_listsUri, $"{envId}/lists/{listId}");
    }

    public Uri GetListsUri(string envId)
    {
        return new Uri(_listsUri, $"{envId}/lists");
    }

    public Uri GetAttachmentUri(string envId, string attachmentId)
    {
        // Single-attachment reads go through an extra api segment that the create and update
        // addresses don't have.
        return new Uri(_attachmentsUri, $"{envId}/attachments/api/{attachmentId}");
    }

    public Uri GetAttachmentsUri(string envId, string[] attachmentIds)
    {
        // Joins the ids with commas and no spaces, so ["a","b","c"] gives attachment_ids=a,b,c,
        // and an empty array leaves the query value empty. The ids are not URL-encoded.
        var idsString = "";
        for (var i = 0; i < attachmentIds.Length; i++)
        {
            if (i != 0)
            {
                idsString += ",";
            }
            idsString += attachmentIds[i];
        }
        return new Uri(_attachmentsUri, $"{envId}/attachments?attachment_ids={idsString}");
    }

    public Uri GetCreateAttachmentUri(string envId)
    {
        return new Uri(_attachmentsUri, $"{envId}/attachments");
    }

    public Uri GetUpdateAttachmentUri(string envId, string attachmentId)
    {
        return new Uri(_attachmentsUri, $"{envId}/attachments/{attachmentId}");
    }

    public Uri GetAttachmentMetadataUri(string envId)
    {
        return new Uri(_attachmentsUri, $"{envId}/attachments/metadata");
    }

    public Uri GetDatasetCountUri(string envId, string featureTypeId)
    {
        return new Uri(_featuresReadUri, $"{envId}/feature-types/{featureTypeId}/metadata");
    }

    public Uri GetFeaturesUri(string envId, string featureTypeId, int offset, int limit, bool geoJson)
    {
        // A false geoJson interpolates null, which formats as nothing, so no query string is
        // added; true appends ?wrap=geojson. Offset and limit are written as plain integers, so 40
        // and 20 give page/40/20.
        return new Uri(_featuresReadUri, $"{envId}/feature-types/{featureTypeId}/features/page/{offset}/{limit}{(geoJson ? $"?wrap=geojson" : null)}");
    }
    
    public Uri GetFeaturesWithPreviousIdUri(string envId, string featureTypeId, string previousId, int limit, bool geoJson)
    {
        // Keyset variant: the page starts after previousId instead of at a numeric offset.
        return new Uri(_featuresReadUri, $"{envId}/feature-types/{featureTypeId}/features/page_id/{previousId}/{limit}{(geoJson ? $"?wrap=geojson" : null)}");
    }
    
    public Uri GetQueryFeaturesUri(string envId, string featureTypeId, int offset, int limit)
    {
        // Unlike GetFeaturesUri, there is no feature-types segment, the path ends in /ast, and
        // there is no geoJson option.
        return new Uri(_featuresReadUri, $"{envId}/{featureTypeId}/features/page/{offset}/{limit}/ast");
    }
    
    public Uri GetFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit, bool geoJson)
    {
        return new Uri(_featuresReadUri, $"{envId}/feature-types/{featureTypeId}/trans/page/{offset}/{limit}{(geoJson ? $"?wrap=geojson" : null)}");
    }
    
    public Uri GetFeatureTransactionssWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit, bool geoJson)
    {
        // Transaction pages need two cursor values, the feature id and then the transaction id,
        // written before the limit.
        return new Uri(_featuresReadUri, $"{envId}/feature-types/{featureTypeId}/trans/page_id/{previousId}/{previousTransId}/{limit}{(geoJson ? $"?wrap=geojson" : null)}");
    }
    
    public Uri GetQueryFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit)
    {
        return new Uri(_featuresReadUri, $"{envId}/{featureTypeId}/trans/page/{offset}/{limit}/ast");
    }
    
    public Uri GetQueryFeatureTransactionsWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit)
    {
        // Same two-cursor order as above, in the shorter ast form without a feature-types segment.
        return new Uri(_featuresReadUri, $"{envId}/{featureTypeId}/trans/page_id/{previousId}/{previousTransId}/{limit}/ast");
    }

    public Uri GetReplicateFeatureCollectionUri(string envId, string featureTypeId, string mode)
    {
        // mode is a free string placed as-is, unlike the refresh methods below that take an
        // ImportMode.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/replicate/{mode}");
    }

    public Uri GetReplicateAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId, string mode)
    {
        // The parent feature type id comes last, after mode.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/replicateandlink/{mode}/{parentFeatureTypeId}");
    }

    public Uri GetDeleteFeatureTypeDatasetUri(string envId, string featureTypeId)
    {
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/features");
    }

    public Uri GetSaveFeatureCollectionUri(string envId, string featureTypeId)
    {
        // The mode slot is fixed to create, the same slot the refresh methods fill from
        // ImportMode.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refresh/create");
    }

    public Uri GetSaveAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId)
    {
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshandlink/create/{parentFeatureTypeId}");
    }

    public Uri GetRefreshExistingDatasetFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode)
    {
        // The mode segment is whatever EnumHelper.GetDescription returns for this ImportMode
        // value, so changing that text changes the address.
        var modeString = EnumHelper.GetDescription(mode, typeof(ImportMode));
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refresh/{modeString}");
    }

    public Uri GetRefreshExistingDatasetAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string parentFeatureTypeId)
    {
        var modeString = EnumHelper.GetDescription(mode, typeof(ImportMode));
        // Segment order is mode, then parent id, matching the replicate-and-link form.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshandlink/{modeString}/{parentFeatureTypeId}");
    }
    
    public Uri GetRefreshExistingDatasetByExternalIdFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId)
    {
        var modeString = EnumHelper.GetDescription(mode, typeof(ImportMode));
        // Here the external id field comes before the mode, whereas in the plain refresh address
        // the mode directly follows refresh.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshbyexternalid/{externalIdFieldId}/{modeString}");
    }

    public Uri GetRefreshExistingDatasetByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId, string parentFeatureTypeId)
    {
        var modeString = EnumHelper.GetDescription(mode, typeof(ImportMode));
        // Segment order is field id, then mode, then parent id.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshbyexternalidandlink/{externalIdFieldId}/{modeString}/{parentFeatureTypeId}");
    }

    public Uri GetMergeFeatureCollectionUri(string envId, string featureTypeId)
    {
        // Merge is the refresh address with its mode slot fixed to update_delete, the text every
        // merge variant below also uses.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refresh/update_delete");
    }

    public Uri GetMergeAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId)
    {
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshandlink/update_delete/{parentFeatureTypeId}");
    }
    
    public Uri GetMergeByExternalIdFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId)
    {
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshbyexternalid/{externalIdFieldId}/update_delete");
    }

    public Uri GetMergeByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId, string parentFeatureTypeId)
    {
        // Same segment order as the external-id refresh-and-link address, with update_delete in
        // the mode slot.
        return new Uri(_featuresWriteUri, $"{envId}/feature-types/{featureTypeId}/refreshbyexternalidandlink/{externalIdFieldId}/update_delete/{parentFeatureTypeId}");
    }
}
