/*
 * Settings for writing a package export. It names the definitions and feature collection JSON
 * files to include, and for photos, documents and signatures each a set of JSON files, folders and
 * attachment results.
 */
using lorledex.entities;
using System.Collections.Generic;

namespace lorledex.api.Entities
{
    public class KpkFileExportSettings
    {
        public KpkFileDefinitions Definitions { get; set; }

        /// <summary>
        /// No property has a default, so each collection left unset is null.
        /// </summary>
        public IEnumerable<string> FeatureCollectionJsonFiles { get; set; }

        public IEnumerable<string> PhotoJsonFiles { get; set; }
        public IEnumerable<string> PhotoFolders { get; set; }
        public IEnumerable<AttachmentResult> PhotoResults { get; set; }

        public IEnumerable<string> DocumentJsonFiles { get; set; }
        public IEnumerable<string> DocumentFolders { get; set; }
        public IEnumerable<AttachmentResult> DocumentResults { get; set; }

        public IEnumerable<string> SignaturesJsonFiles { get; set; }
        public IEnumerable<string> SignaturesFolders { get; set; }
        public IEnumerable<AttachmentResult> SignatureResults { get; set; }
    }
}
