/*
 * Bundles what an export step produced: the feature collection JSON file path, the export result
 * and the dataset definition.
 */
using System;
using lorledex.entities.Interfaces;

namespace lorledex.api.Entities
{
    public class DatasetExportSettings
    {
        public string FeatureCollectionJsonFile { get; set; }
        /// <summary>
        /// A null or empty path means no data. The file itself is not checked on disk.
        /// </summary>
        public bool HasData => String.IsNullOrEmpty(this.FeatureCollectionJsonFile) == false;
        public ExportResult ExportResult { get; set; }
        /// <summary>
        /// These three attachment results read through to ExportResult and are null while no result
        /// is set.
        /// </summary>
        public AttachmentResult PhotoResult { get { return ExportResult == null ? null : ExportResult.PhotoResult; } }
        public AttachmentResult DocumentResult { get { return ExportResult == null ? null : ExportResult.DocumentResult; } }
        public AttachmentResult SignatureResult { get { return ExportResult == null ? null : ExportResult.SignatureResult; } }
        public DatasetDefinitionWrapper Definition { get; set; }
    }
}
