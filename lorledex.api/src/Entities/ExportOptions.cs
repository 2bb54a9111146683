/*
 * Collects the settings for one export: columns, which attachment kinds to save, field and footer
 * exclusions, the list alias choice, a temp folder and the allowed geometry types. The filter,
 * field order, lists and query are read-only views over PreExportDetails.
 */
using lorledex.entities;
using lorledex.entities.Enums;
using System.Collections.Generic;
using System.Linq;

namespace lorledex.api.Entities
{
    public class ExportOptions
    {
        public string[] ExportColumns { get; set; }
        public bool SavePhotos { get; set; }
        public bool SaveDocuments { get; set; }
        public bool SaveSignatures { get; set; }
        public bool ExcludeSystemFields { get; set; }
        public bool ExcludePhotoFooter { get; set; }
        public ExportListAliasEnum ExportListOption { get; set; }
        public string ExportTempFolder { get; set; }
        public List<string> AllowedGeometryTypes { get; set; }

        /// <summary>
        /// Each property below reads through this, and while it is null they return false or null.
        /// </summary>
        public PreExportResult PreExportDetails { get; set; }
        public bool IsTransactionHistory => PreExportDetails == null ? false : PreExportDetails.IsTransactionHistory;
        public Expression ExportFilter => PreExportDetails == null ? null : PreExportDetails.ExportFilter;
        public List<Field> OrderedFields => PreExportDetails == null ? null : PreExportDetails.ExportFields;
        /// <summary>
        /// Null when either PreExportDetails or its Lists is null. Otherwise a new array is built
        /// on each read.
        /// </summary>
        public ListDTO[] ProfileLists => PreExportDetails == null || PreExportDetails.Lists == null ? null : PreExportDetails.Lists.ToArray();
        public bool IsQuery => PreExportDetails == null ? false : PreExportDetails.IsQuery;
        /// <summary>
        /// Returns null unless IsQuery is true, and IsQuery is already false when PreExportDetails
        /// is null.
        /// </summary>
        public KQuery Query => this.IsQuery == false ? null : PreExportDetails.Query;

    }
}
