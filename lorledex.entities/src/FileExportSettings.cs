/*
 * Options for exporting one dataset to a file. They set which fields, attachments and history to
 * include, and how list values are written.
 */
using lorledex.entities.Enums;
using System;
using System.Collections.Generic;
using System.Linq;


namespace lorledex.entities
{
    public class FileExportSettings
    {
        public string Dataset { get; set; }

        public IEnumerable<string> Fields { get; set; }

        /// <summary>
        /// True only for a non-null, non-empty Fields; Count() may walk the whole sequence on each
        /// call.
        /// </summary>
        public bool HasExportFieldNames => Fields != null && Fields.Count() > 0;
        public bool Photos { get; set; }
        public bool Documents {  get; set; }
        public bool Signatures {  get; set; }
        public bool ExcludePhotoFooter { get; set; }
        public ExportListAliasEnum ListValue { get; set; }
        public bool ExcludeSysFields { get; set; }
        public bool History {  get; set; }
    }
}
