/*
 * Describes what a package import produced. It answers whether the import holds data, photos,
 * documents or signatures, and whether its definitions are for datasets or projects.
 */
using lorledex.entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorledex.api.Entities
{
    public class KpkFileImportResult
    {
        public KpkFileDefinitions Definitions { get; set; }

        public IEnumerable<string> FeatureCollectionJsonFiles { get; set; }

        public IEnumerable<AttachmentField> PhotoFields { get; set; }
        public IEnumerable<AttachmentField> DocumentFields { get; set; }
        public IEnumerable<AttachmentField> SignatureFields { get; set; }

        /// <summary>
        /// Each Has flag is false for a null collection as well as an empty one; Count() walks the
        /// whole sequence to answer.
        /// </summary>
        public bool HasData { get { return FeatureCollectionJsonFiles != null && FeatureCollectionJsonFiles.Count() > 0; } }
        public bool HasPhotos { get { return PhotoFields != null && PhotoFields.Count() > 0; } }
        public bool HasDocuments { get { return DocumentFields != null && DocumentFields.Count() > 0; } }
        public bool HasSignatures { get { return SignatureFields != null && SignatureFields.Count() > 0; } }
        public Enums.DefType? ItemType 
        { 
            get
            {
                if (Definitions == null) { return null; }

                // Dataset definitions take precedence: if both kinds are present the result is
                // Datasets, and with neither, or no definitions at all, it is null.
                if (Definitions.DatasetDefinitions != null && Definitions.DatasetDefinitions.Count() > 0)
                {
                    return Enums.DefType.Datasets;
                }
                else if (Definitions.ProjectDefinitions != null && Definitions.ProjectDefinitions.Count() > 0)
                {
                    return Enums.DefType.Projects;
                }
                else
                {
                    return null;
                }

            }
        }
    }

}
