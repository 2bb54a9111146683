/*
 * Builds the absolute addresses of a remote data service's REST endpoints. AuthHelper reports the
 * server region, and that picks one of two hosts. Each private section property then adds a fixed
 * "/api/..." root to that host, unless its matching static DEV override is set. Each public Get
 * method resolves a relative path, built from its arguments, against one section root. Nothing is
 * cached: any call that falls back to a region host reads the region again and builds new Uri
 * objects. The methods only build addresses and never send a request.
 */
using lorledex.api.Enums;
using lorledex.api.Helpers;
using lorledex.entities.Enums;
using lorledex.helper;
using System;

namespace lorledex.api
{
    /// <summary>
    /// No instance fields exist, and members read only static state and the region, so any instance
    /// yields the same addresses.
    /// </summary>
    public class DataStoreUrl
    {
        // NOTE: The BASE_URI and BASE_UK_URI uri's below must not end with /.
        private static readonly Uri BASE_URI = new Uri("https://api-beta.datastore.example");
        private static readonly Uri BASE_UK_URI = new Uri("https://api.datastore.example");

        // If the DEV API URI's below are not null, they will be used instead of the tradtional BASE_URI or BASE_UK_URI
        private static Uri? DEVAuthUri = null;
        /// <summary>
        /// An override replaces the whole section root, host and path. Like the computed roots, it
        /// needs a trailing slash: resolving a relative path such as "e1/projects" against a root
        /// without one drops the root's last segment.
        /// </summary>
        private static Uri? DEVOrganisationUri = null;
        private static Uri? DEVUserGroupUri = null;
        private static Uri? DEVDevicesUri = null;
        private static Uri? DEVFeaturesReadUri = null;
        private static Uri? DEVFeaturesWriteUri = null;
        private static Uri? DEVFeatureTypesUri = null;
        private static Uri? DEVProjectsUri = null;
        private static Uri? DEVBasemapsUri = null;
        private static Uri? DEVListsUri = null;
        private static Uri? DEVQueriesUri = null;
        private static Uri? DEVAttachmentsUri = null;
        private static Uri? DEVOfflineTilesUri = null;
        private static Uri? DEVPackagingUri = null;
        private static Uri? DEVDemoUri = null;
        private static Uri? DEVSearchUri = null;
        private static Uri? DEVSyncUri = null;

        /// <summary>
        /// Maps the value from AuthHelper.GetServerRegion to a host: AU gives BASE_URI, UK gives
        /// BASE_UK_URI and any other value gives null. The Uri(Uri, string) constructor rejects a
        /// null base, so a section property with no DEV override throws when it builds its Uri. The
        /// region must therefore be AU or UK before addresses are requested.
        /// </summary>
        public Uri? BaseUri
        {
            get
            {
                switch (AuthHelper.GetServerRegion())
                {
                    case ServerRegionType.AU:
                        return BASE_URI;
                    case ServerRegionType.UK:
                        return BASE_UK_URI;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// The leading slash makes the path absolute, so the result is the host plus
        /// "/srv/nettest/". No DEV override exists for it, so it always follows the region.
        /// </summary>
        public Uri? StatusUri
        {
            get
            {
                return new Uri(BaseUri, "/srv/nettest/");
            }
        }
        /// <summary>
        /// Same shape as every section property below: a non-null DEV field is returned as it
        /// stands, otherwise the fixed root path is resolved against BaseUri. The trailing slash on
        /// each root lets the public methods append their relative paths rather than replace the
        /// last segment.
        /// </summary>
        private Uri? AuthUri
        {
            get
            {
                if (DEVAuthUri != null)
                {
                    return DEVAuthUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/auth/");
                }
            }
        }
        private Uri? OrganisationUri
        {
            get
            {
                if (DEVOrganisationUri != null)
                {
                    return DEVOrganisationUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/management/organisation/");
                }
            }
        }
        private Uri? UserGroupUri
        {
            get
            {
                if (DEVUserGroupUri != null)
                {
                    return DEVUserGroupUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/management/usergroup/");
                }
            }
        }
        private Uri? DevicesUri
        {
            get
            {
                if (DEVDevicesUri != null)
                {
                    return DEVDevicesUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/devices/");
                }
            }
        }
        /// <summary>
        /// Feature reads and feature writes use separate roots, features-read and features-write,
        /// so each can be overridden on its own; feature type definitions use a third root,
        /// feature-types.
        /// </summary>
        private Uri? FeaturesReadUri
        {
            get
            {
                if (DEVFeaturesReadUri != null)
                {
                    return DEVFeaturesReadUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/features-read/");
                }
            }
        }
        private Uri? FeaturesWriteUri
        {
            get
            {
                if (DEVFeaturesWriteUri != null)
                {
                    return DEVFeaturesWriteUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/features-write/");
                }
            }
        }
        private Uri? FeatureTypesUri
        {
            get
            {
                if (DEVFeatureTypesUri != null)
                {
                    return DEVFeatureTypesUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/feature-types/");
                }
            }
        }
        private Uri? ProjectsUri
        {
            get
            {
                if (DEVProjectsUri != null)
                {
                    return DEVProjectsUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/projects/");
                }
            }
        }
        private Uri? BasemapsUri
        {
            get
            {
                if (DEVBasemapsUri != null)
                {
                    return DEVBasemapsUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/basemaps/");
                }
            }
        }
        private Uri? ListsUri
        {
            get
            {
                if (DEVListsUri != null)
                {
                    return DEVListsUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/lists/");
                }
            }
        }
        private Uri? QueriesUri
        {
            get
            {
                if (DEVQueriesUri != null)
                {
                    return DEVQueriesUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/queries/");
                }
            }
        }
        private Uri? AttachmentsUri
        {
            get
            {
                if (DEVAttachmentsUri != null)
                {
                    return DEVAttachmentsUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/attachments/");
                }
            }
        }
        /// <summary>
        /// Only GetMBTilesUri uses this root; the upload, download and delete MBTiles addresses are
        /// built on BasemapsUri.
        /// </summary>
        private Uri? OfflineTilesUri
        {
            get
            {
                if (DEVOfflineTilesUri != null)
                {
                    return DEVOfflineTilesUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/offline-tiles/");
                }
            }
        }
        private Uri? PackagingUri
        {
            get
            {
                if (DEVPackagingUri != null)
                {
                    return DEVPackagingUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/packaging/");
                }
            }
        }
        private Uri? DemoUri
        {
            get
            {
                if (DEVDemoUri != null)
                {
                    return DEVDemoUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/demo-data/");
                }
            }
        }
        private Uri? SearchUri
        {
            get
            {
                if (DEVSearchUri != null)
                {
                    return DEVSearchUri;
                }
                else
                {
                    // The path repeats "search", so geocode addresses come out as
                    // .../api/search/search/places/... .
                    return new Uri(BaseUri, "/api/search/search/");
                }
            }
        }
        private Uri? SyncUri
        {
            get
            {
                if (DEVSyncUri != null)
                {
                    return DEVSyncUri;
                }
                else
                {
                    return new Uri(BaseUri, "/api/sync/");
                }
            }
        }

        //
        // Demo data categories
        //
        public Uri? GetDemoDatasets()
        {
            // string.Format with no format items returns the text unchanged, so the result is the
            // demo root plus "demo-datasets".
            return new Uri(DemoUri, string.Format("demo-datasets"));
        }

        //
        // Environment packages
        //
        public Uri? GetImportProjectDefinitionUri(string envId)
        {
            return new Uri(PackagingUri, string.Format("{0}/packages/project", envId));
        }
        public Uri? GetExportProjectDefinitionUri(string envId, string projectId)
        {
            return new Uri(PackagingUri, string.Format("{0}/packages/project/{1}", envId, projectId));
        }
        public Uri? GetImportDatasetDefinitionUri(string envId)
        {
            // The dataset pair mirrors the project pair without the "project" segment, so on
            // export the feature type id sits directly after "packages".
            return new Uri(PackagingUri, string.Format("{0}/packages", envId));
        }
        public Uri? GetExportDatasetDefinitionUri(string envId, string featureTypeId)
        {
            return new Uri(PackagingUri, string.Format("{0}/packages/{1}", envId, featureTypeId));
        }

        //
        // User
        //
        public Uri? GetAuthUri(string code)
        {
            // The code goes into the path as given, without escaping, so it must not contain
            // characters such as "/", "?" or "#" that would change the address's structure.
            return new Uri(AuthUri, string.Format("accounts/code/{0}", code));
        }
        public Uri? GetAuthRolesUri()
        {
            return new Uri(AuthUri, "info");
        }

        //
        // Organisation
        //
        public Uri? GetUserUri(string organisationId, string username)
        {
            // Organisation id and username are placed in the path without escaping, the same as
            // the code in GetAuthUri.
            return new Uri(OrganisationUri, string.Format("{0}/user/{1}", organisationId, username));
        }
        public Uri? GetUsersUri(string organisationId)
        {
            return new Uri(OrganisationUri, string.Format("{0}/users", organisationId));
        }
        public Uri? GetUsersWithUserGoupsUri(string organisationId)
        {
            return new Uri(OrganisationUri, string.Format("{0}/userswithusergroups", organisationId));
        }

        //
        // User groups
        //
        public Uri? GetUserGroupsUri(string organisationId)
        {
            // The format holds only "{0}", so the organisation id is the whole relative path: org
            // "o1" gives .../api/management/usergroup/o1.
            return new Uri(UserGroupUri, string.Format("{0}", organisationId));
        }

        public Uri? GetSingleUserGroupUri(string organisationId, string userGroupId)
        {
            return new Uri(UserGroupUri, string.Format("{0}/{1}", organisationId, userGroupId));
        }

        public Uri? GetSaveProjectsByUserGroupUri(string organisationId, string userGroupId, string envId)
        {
            // Segment order is organisation, user group, environment, then "projects".
            return new Uri(UserGroupUri, string.Format("{0}/{1}/{2}/projects", organisationId, userGroupId, envId));
        }

        //
        // Devices
        //
        public Uri? GetDevicesUri(string envId)
        {
            // Device lists live under the devices root, while a device's project list is built
            // under the projects root by GetProjectsByDeviceUri.
            return new Uri(DevicesUri, string.Format("{0}/devices", envId));
        }
        public Uri? GetSingleDeviceUri(string envId, string deviceAlias)
        {
            // The alias passes through Uri.EscapeDataString, so "field tablet/2" becomes
            // "field%20tablet%2F2" and stays one path segment; the env id is not escaped.
            return new Uri(DevicesUri, string.Format("{0}/devices/{1}", envId, Uri.EscapeDataString(deviceAlias)));
        }
        public Uri? GetDeleteDevicesUri(string envId, string deviceAlias)
        {
            // Builds the same address as GetSingleDeviceUri; the two differ only in name.
            return new Uri(DevicesUri, string.Format("{0}/devices/{1}", envId, Uri.EscapeDataString(deviceAlias)));
        }
        public Uri? GetDevicePushNotificationUri(string envId, string deviceAlias)
        {
            return new Uri(DevicesUri, string.Format("{0}/devices/{1}/message", envId, Uri.EscapeDataString(deviceAlias)));
        }
        public Uri? GetSaveProjectsByDeviceUri(string envId, string deviceAlias)
        {
            return new Uri(DevicesUri, string.Format("{0}/devices/{1}/projects", envId, Uri.EscapeDataString(deviceAlias)));
        }

        //
        // Projects
        //

        // By device
        public Uri? GetProjectsByDeviceUri(string envId, string deviceId)
        {
            // The device id is escaped the same way as the aliases in the device methods, so a
            // slash in it cannot add a path segment.
            return new Uri(ProjectsUri, string.Format("{0}/devices/{1}/projects", envId, Uri.EscapeDataString(deviceId)));
        }
        public Uri? GetProjectsByDeviceWithUserGroupsUri(string envId, string deviceId)
        {
            // "?shape=merged" is part of the relative string, so it becomes the query of the
            // resolved address and not a path segment.
            return new Uri(ProjectsUri, string.Format("{0}/devices/{1}/projectswithusergroups?shape=merged", envId, Uri.EscapeDataString(deviceId)));
        }
        // By project
        public Uri? GetDevicesByProjectUri(string envId, string projectId)
        {
            // Unlike the device id above, the project id is not escaped.
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}/devices", envId, projectId));
        }
        public Uri? GetDevicesWithUserGroupsByProjectUri(string envId, string projectId)
        {
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}/deviceswithusergroups", envId, projectId));
        }
        public Uri? GetSaveDevicesByProjectUri(string envId, string projectId)
        {
            // Same address as GetDevicesByProjectUri.
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}/devices", envId, projectId));
        }

        // General
        public Uri? GetProjectsUri(string envId)
        {
            // No trailing slash here, while GetSaveProjectUri ends in "projects/"; those two
            // addresses differ only by that slash.
            return new Uri(ProjectsUri, string.Format("{0}/projects", envId));
        }
        public Uri? GetSingleProjectUri(string envId, string projectId)
        {
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}", envId, projectId));
        }
        public Uri? GetDeleteProjectUri(string envId, string projectId)
        {
            // Single, delete and update project addresses are identical.
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}", envId, projectId));
        }
        public Uri? GetSaveProjectUri(string envId)
        {
            return new Uri(ProjectsUri, string.Format("{0}/projects/", envId));
        }
        public Uri? GetUpdateProjectUri(string envId, string projectId)
        {
            return new Uri(ProjectsUri, string.Format("{0}/projects/{1}", envId, projectId));
        }

        //
        // Basemaps
        //
        public Uri? GetSingleBasemapUri(string envId, string basemapId)
        {
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/{1}", envId, basemapId));
        }
        public Uri? GetBasemapsUri(string envId)
        {
            // The basemap list and save addresses are identical and both end in "basemaps/".
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/", envId));
        }
        public Uri? GetSaveBasemapUri(string envId)
        {
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/", envId));
        }
        public Uri? GetDeleteBasemapUri(string envId, string basemapId)
        {
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/{1}", envId, basemapId));
        }

        //
        // MBTiles
        //
        public Uri? GetMBTilesUri(string envId, string mbTilesId, string imageFormat)
        {
            // The literal "{z}/{x}/{y}" is passed in as an argument and not as a format item, so
            // string.Format leaves its braces alone and it stays in the path as a tile template.
            // Env "e1", tiles "m1" and format "png" give
            // .../api/offline-tiles/e1/m1/{z}/{x}/{y}.png.
            return new Uri(OfflineTilesUri, string.Format("{0}/{1}/{2}.{3}", envId, mbTilesId, "{z}/{x}/{y}", imageFormat));
        }
        public Uri? GetUploadMBTilesUri(string envId, string mbTilesId)
        {
            // Upload, download and delete all build this one address under the basemaps root, not
            // under the offline tiles root.
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/mbtiles/{1}", envId, mbTilesId));
        }
        public Uri? GetDownloadMBTilesUri(string envId, string mbTilesId)
        {
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/mbtiles/{1}", envId, mbTilesId));
        }
        public Uri? GetDeleteMBTilesUri(string envId, string mbTilesId)
        {
            return new Uri(BasemapsUri, string.Format("{0}/basemaps/mbtiles/{1}", envId, mbTilesId));
        }

        //
        // Feature types
        //
        public Uri? GetFeatureTypesUri(string envId, bool summary)
        {
            // With summary false, the last format item is empty and the address ends in
            // ".../feature-types/" with a trailing slash. With summary true, it ends in
            // ".../feature-types/summary".
            return new Uri(FeatureTypesUri, string.Format("{0}/feature-types/{1}", envId, (summary) ? "summary" : string.Empty));
        }
        public Uri? GetSingleFeatureTypeUri(string envId, String featureTypeId)
        {
            return new Uri(FeatureTypesUri, string.Format("{0}/feature-types/{1}", envId, featureTypeId));
        }
        public Uri? GetDeleteFeatureTypeUri(string envId, string featureTypeId)
        {
            return new Uri(FeatureTypesUri, string.Format("{0}/feature-types/{1}", envId, featureTypeId));
        }
        public Uri? GetDeleteFeatureTypeDatasetUri(string envId, string featureTypeId)
        {
            // Clearing a dataset goes to the write root, ending in "features" here and "truncate"
            // in the next method. Deleting the feature type itself goes under the feature types
            // root.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/features", envId, featureTypeId));
        }
        public Uri? GetDeleteFeatureTypeDatasetTruncateUri(string envId, string featureTypeId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/truncate", envId, featureTypeId));
        }

        //
        // Datasets / Features
        //
        public Uri? GetDatasetCountUri(string envId, string featureTypeId)
        {
            // Counts come from the read root's "metadata" address; the expression form appends
            // "ast".
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/metadata", envId, featureTypeId));
        }
        public Uri? GetDatasetWithExpressionCountUri(string envId, string featureTypeId)
        {
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/metadata/ast", envId, featureTypeId));
        }
        public Uri? GetFeatureByIdUri(string envId, string featureTypeId, string featureId)
        {
            // This path leaves out the "feature-types" segment that the other read addresses
            // carry: env "e1", type "t1" and feature "f1" give
            // .../api/features-read/e1/t1/features/f1.
            return new Uri(FeaturesReadUri, string.Format("{0}/{1}/features/{2}", envId, featureTypeId, featureId));
        }
        public Uri? GetSaveFeatureTypeUri(string envId)
        {
            // Save ends in "feature-types/" with a trailing slash, and update ends in the type id,
            // the same as the project pair.
            return new Uri(FeatureTypesUri, string.Format("{0}/feature-types/", envId));
        }
        public Uri? GetUpdateFeatureTypeUri(string envId, string featureTypeId)
        {
            return new Uri(FeatureTypesUri, string.Format("{0}/feature-types/{1}", envId, featureTypeId));
        }
        public Uri? GetSaveFeatureUri(string envId, string featureTypeId, string featureId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/features/{2}", envId, featureTypeId, featureId));
        }
        public Uri? GetSaveFeatureCollectionUri(string envId, string featureTypeId)
        {
            // "create" is written in the mode position here; the refresh methods below take that
            // segment from an ImportMode instead.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refresh/create", envId, featureTypeId));
        }
        public Uri? GetSaveAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshandlink/create/{2}", envId, featureTypeId, parentFeatureTypeId));
        }
        public Uri? GetRefreshExistingDatasetFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode)
        {
            // The mode segment is the text that EnumHelper.GetDescription returns for the
            // ImportMode value, so changing that text changes the address the server receives.
            string modeStr = EnumHelper.GetDescription(mode, typeof(ImportMode));
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refresh/{2}", envId, featureTypeId, modeStr));
        }
        public Uri? GetRefreshExistingDatasetAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string parentFeatureTypeId)
        {
            string modeStr = EnumHelper.GetDescription(mode, typeof(ImportMode));
            // In the link form, the mode comes before the parent type id.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshandlink/{2}/{3}", envId, featureTypeId, modeStr, parentFeatureTypeId));
        }
        public Uri? GetRefreshExistingDatasetByExternalIdFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId)
        {
            string modeStr = EnumHelper.GetDescription(mode, typeof(ImportMode));
            // Here the external id field comes before the mode, so field "ext" and mode text "m"
            // give .../refreshbyexternalid/ext/m.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshbyexternalid/{2}/{3}", envId, featureTypeId, externalIdFieldId, modeStr));
        }
        public Uri? GetRefreshExistingDatasetByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, ImportMode mode, string externalIdFieldId, string parentFeatureTypeId)
        {
            string modeStr = EnumHelper.GetDescription(mode, typeof(ImportMode));
            // Segment order is external id field, mode, then parent type.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshbyexternalidandlink/{2}/{3}/{4}", envId, featureTypeId, externalIdFieldId, modeStr, parentFeatureTypeId));
        }
        public Uri? GetMergeFeatureCollectionUri(string envId, string featureTypeId)
        {
            // The merge methods are the refresh forms with the mode segment fixed to
            // "update_delete" and no ImportMode parameter.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refresh/update_delete", envId, featureTypeId));
        }
        public Uri? GetMergeAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshandlink/update_delete/{2}", envId, featureTypeId, parentFeatureTypeId));
        }
        public Uri? GetMergeByExternalIdFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshbyexternalid/{2}/update_delete", envId, featureTypeId, externalIdFieldId));
        }
        public Uri? GetMergeByExternalIdAndLinkFeatureCollectionUri(string envId, string featureTypeId, string externalIdFieldId, string parentFeatureTypeId)
        {
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/refreshbyexternalidandlink/{2}/update_delete/{3}", envId, featureTypeId, externalIdFieldId, parentFeatureTypeId));
        }
        public Uri? GetReplicateFeatureCollectionUri(string envId, string featureTypeId, string mode)
        {
            // The mode here is a plain string placed as given, with no description lookup.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/replicate/{2}", envId, featureTypeId, mode));
        }
        public Uri? GetReplicateAndLinkFeatureCollectionUri(string envId, string featureTypeId, string parentFeatureTypeId, string mode)
        {
            // The parameters list the parent before the mode, but the path puts the mode first:
            // parent "p1" and mode "m" give .../replicateandlink/m/p1.
            return new Uri(FeaturesWriteUri, string.Format("{0}/feature-types/{1}/replicateandlink/{2}/{3}", envId, featureTypeId, mode, parentFeatureTypeId));
        }
        public Uri? GetFeaturesUri(string envId, string featureTypeId)
        {
            // Delegates to the bool overload with geoJson false, which gives the unpaged features
            // address with no query.
            return GetFeaturesUri(envId, featureTypeId, false);
        }
        public Uri? GetFeaturesUri(string envId, string featureTypeId, int offset, int limit, bool geoJson)
        {
            // A null argument formats as an empty string, so geoJson false adds nothing and true
            // appends "?wrap=geojson". Env "e1", type "t1", offset 0, limit 100 and true give
            // .../features-read/e1/feature-types/t1/features/page/0/100?wrap=geojson.
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/features/page/{2}/{3}{4}", envId, featureTypeId, offset, limit, (geoJson) ? "?wrap=geojson" : null));
        }
        public Uri? GetFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit, bool geoJson)
        {
            // Same paging shape with "trans" in place of "features".
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/trans/page/{2}/{3}{4}", envId, featureTypeId, offset, limit, (geoJson) ? "?wrap=geojson" : null));
        }
        public Uri? GetQueryFeaturesUri(string envId, string featureTypeId, int offset, int limit)
        {
            // The expression query forms drop the "feature-types" segment, end in "ast" and have
            // no geoJson option.
            return new Uri(FeaturesReadUri, string.Format("{0}/{1}/features/page/{2}/{3}/ast", envId, featureTypeId, offset, limit));
        }
        public Uri? GetQueryFeatureTransactionsUri(string envId, string featureTypeId, int offset, int limit)
        {
            return new Uri(FeaturesReadUri, string.Format("{0}/{1}/trans/page/{2}/{3}/ast", envId, featureTypeId, offset, limit));
        }
        public Uri? GetFeaturesWithPreviousIdUri(string envId, string featureTypeId, string previousId, int limit, bool geoJson)
        {
            // Paging by id puts the previous id where the offset goes, followed by the limit:
            // previous "f9" and limit 50 give .../features/page_id/f9/50.
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/features/page_id/{2}/{3}{4}", envId, featureTypeId, previousId, limit, (geoJson) ? "?wrap=geojson" : null));
        }
        public Uri? GetFeatureTransactionssWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit, bool geoJson)
        {
            // Transaction paging needs the previous feature id and then the previous transaction
            // id, both before the limit.
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/trans/page_id/{2}/{3}/{4}{5}", envId, featureTypeId, previousId, previousTransId, limit, (geoJson) ? "?wrap=geojson" : null));
        }
        public Uri? GetQueryFeaturesWithPreviousIdUri(string envId, string featureTypeId, string previousId, int limit)
        {
            return new Uri(FeaturesReadUri, string.Format("{0}/{1}/features/page_id/{2}/{3}/ast", envId, featureTypeId, previousId, limit));
        }
        public Uri? GetQueryFeatureTransactionsWithPreviousIdUri(string envId, string featureTypeId, string previousId, string previousTransId, int limit)
        {
            // Same segment order as GetFeatureTransactionssWithPreviousIdUri, without
            // "feature-types" and ending in "ast".
            return new Uri(FeaturesReadUri, string.Format("{0}/{1}/trans/page_id/{2}/{3}/{4}/ast", envId, featureTypeId, previousId, previousTransId, limit));
        }
        public Uri? GetFeaturesUri(string envId, string featureTypeId, bool geoJson)
        {
            // Unpaged form of the features address, with the same optional "?wrap=geojson" query.
            return new Uri(FeaturesReadUri, string.Format("{0}/feature-types/{1}/features{2}", envId, featureTypeId, (geoJson) ? "?wrap=geojson" : null));
        }

        //
        // Lists
        //
        public Uri? GetListsUri(string envId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists", envId));
        }
        public Uri? GetSingleListUri(string envId, string listId)
        {
            // The single, update and delete list addresses are identical; create shares the
            // address of the full list.
            return new Uri(ListsUri, string.Format("{0}/lists/{1}", envId, listId));
        }
        public Uri? GetCreateListsUri(string envId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists", envId));
        }
        public Uri? GetUpdateListUri(string envId, string listId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists/{1}", envId, listId));
        }
        public Uri? GetDeleteListUri(string envId, string listId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists/{1}", envId, listId));
        }
        public Uri? GetValidateNewListsUri(string envId)
        {
            // New and existing lists are validated at separate addresses, but both validated
            // create and validated update resolve to ".../lists/validated".
            return new Uri(ListsUri, string.Format("{0}/lists/validate/new", envId));
        }
        public Uri? GetValidateExistingListUri(string envId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists/validate/existing", envId));
        }
        public Uri? GetCreateNewValidatedListsUri(string envId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists/validated", envId));
        }
        public Uri? GetUpdateExistingValidatedList(string envId)
        {
            return new Uri(ListsUri, string.Format("{0}/lists/validated", envId));
        }

        //
        // Queries
        //
        public Uri? GetQueriesUri(string envId)
        {
            return new Uri(QueriesUri, string.Format("{0}/queries", envId));
        }
        public Uri? GetSingleQueryUri(string envId, string queryId)
        {
            return new Uri(QueriesUri, string.Format("{0}/queries/{1}", envId, queryId));
        }
        public Uri? GetCreateQueryUri(string envId)
        {
            // Create and update both use the collection address, and update takes no query id.
            return new Uri(QueriesUri, string.Format("{0}/queries", envId));
        }
        public Uri? GetUpdateQueryUri(string envId)
        {
            return new Uri(QueriesUri, string.Format("{0}/queries", envId));
        }
        public Uri? GetDeleteQueryUri(string envId, string queryId)
        {
            return new Uri(QueriesUri, string.Format("{0}/queries/{1}", envId, queryId));
        }

        //
        // Attachments
        //
        public Uri? GetAttachmentsUri(string envId, string[] attachmentIds)
        {
            // Builds a comma-separated id list: ["a","b","c"] gives "a,b,c" and one id gives that
            // id alone. An empty array leaves the text empty, so the query ends "attachment_ids=";
            // a null array throws when Length is read. Ids are not escaped, so a comma inside an
            // id would split it in two.
            string attachmentIdsConcat = string.Empty;
            for (int attachmentDx = 0; attachmentDx < attachmentIds.Length; attachmentDx++)
            {
                // The comma is written before every id except the first, so the list has no
                // leading or trailing comma.
                if (attachmentDx != 0)
                {
                    attachmentIdsConcat += ",";
                }

                attachmentIdsConcat += attachmentIds[attachmentDx];
            }
            return new Uri(AttachmentsUri, string.Format("{0}/attachments?attachment_ids={1}", envId, attachmentIdsConcat));
        }
        public Uri? GetAttachmentMetadataUri(string envId)
        {
            return new Uri(AttachmentsUri, string.Format("{0}/attachments/metadata", envId));
        }
        public Uri? GetAttachmentUri(string envId, string attachmentId)
        {
            // This address has an extra "api" segment before the id, unlike the single, update and
            // delete attachment addresses.
            return new Uri(AttachmentsUri, string.Format("{0}/attachments/api/{1}", envId, attachmentId));
        }
        public Uri? GetSingleAttachmentUri(string envId, string attachmentId)
        {
            return new Uri(AttachmentsUri, string.Format("{0}/attachments/{1}", envId, attachmentId));
        }
        public Uri? GetCreateAttachmentUri(string envId)
        {
            return new Uri(AttachmentsUri, string.Format("{0}/attachments", envId));
        }
        public Uri? GetUpdateAttachmentUri(string envId, string attachmentId)
        {
            return new Uri(AttachmentsUri, string.Format("{0}/attachments/{1}", envId, attachmentId));
        }
        public Uri? GetDeleteAttachmentUri(string envId, string attachmentId)
        {
            return new Uri(AttachmentsUri, string.Format("{0}/attachments/{1}", envId, attachmentId));
        }

        //
        // Other searches
        // 
        public Uri? GetGeocode(string sessionToken, string address)
        {
            // A null or empty address returns null without building anything. Text of only spaces
            // is not caught and goes on to be encoded.
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            // Spaces become "+" first, and EscapeDataString then encodes each "+" as %2B, so "12
            // Main St" reaches the path as "12%2BMain%2BSt" in one segment. The session token is
            // not escaped.
            string addressWithPlus = address.Replace(' ', '+');

            return new Uri(SearchUri, string.Format("places/autocomplete/{0}/{1}", sessionToken, Uri.EscapeDataString(addressWithPlus)));
        }
        public Uri? GetGeocodeByPlaceId(string placeId)
        {
            // The place id is placed without escaping.
            return new Uri(SearchUri, string.Format("places/{0}", placeId));
        }
        public Uri? GetReverseGeocode(double longitude, double latitude)
        {
            // The invariant culture writes 151.2 as "151.2" whatever the current culture.
            // Longitude comes before latitude.
            return new Uri(SearchUri, string.Format(System.Globalization.CultureInfo.InvariantCulture, "reverse-geocode/{0}/{1}", longitude, latitude));
        }

        public Uri? GetAutoUpdateFile(string salt)
        {
            // The salt is the last path segment under the sync root, placed as given.
            return new Uri(SyncUri, string.Format("server/km/autoupdate/{0}", salt));
        }
    }
}
