/*
 * Records the outputs of an export run: the main transform result, per-kind attachment results and
 * per-field attachment exports, plus the working file and folder. Also defines the per-attachment
 * and batch download results and the upload summary counts.
 */
using System.Collections.Generic;
using lorledex.entities;
using System.IO;

namespace lorledex.api.Entities
{
    public class ExportResult
    {
        public GDALTransformResult MainResult { get; set; }
        public AttachmentResult PhotoResult { get; set; }
        public AttachmentResult DocumentResult { get; set; }
        public AttachmentResult SignatureResult { get; set; }

        /// <summary>
        /// The constructor creates these three lists empty, so callers can add to them without a
        /// null check.
        /// </summary>
        public List<ExportAttachmentFieldResult> PhotoExports { get; set; }
        public List<ExportAttachmentFieldResult> DocumentExports { get; set; }
        public List<ExportAttachmentFieldResult> SignatureExports { get; set; }
        public FieldTransformationOptions[] TransformationOptions { get; set; }
        public List<Field> IncludeLists { get; set; }
        public string WorkingFile { get; set; }
        public ArrayPropertyResult[] ArrayPropertyResults { get; set; }
        public string WorkingFolder { get; set; }

        /// <summary>
        /// Removes WorkingFolder and all its contents when it is a directory, or deletes it when
        /// the same path names a file. A null or missing path does nothing, because both Exists
        /// checks return false for it.
        /// </summary>
        public void Cleanup()
        {
            if (System.IO.Directory.Exists(this.WorkingFolder))
            {
                Directory.Delete(this.WorkingFolder, true);
            }
            if (System.IO.File.Exists(this.WorkingFolder))
            {
                File.Delete(this.WorkingFolder);
            }
        }

        public ExportResult()
        {
            this.PhotoExports = new List<ExportAttachmentFieldResult>();
            this.DocumentExports = new List<ExportAttachmentFieldResult>();
            this.SignatureExports = new List<ExportAttachmentFieldResult>();
        }
    }

    /// <summary>
    /// Ties one attachment property to its output file name and folder, and to the transform and
    /// download results for it.
    /// </summary>
    public class ExportAttachmentFieldResult
    {
        public string PropertyName { get; set; }
        public string FileName { get; set; }

        public string AttachmentsFolder { get; set; }
        public GDALTransformResult TransformResult { get; set; }
        public DownloadAttachmentsResult DownloadResult { get; set; }
    }
    /// <summary>
    /// Details of one attachment download, keyed by feature id and attachment id, with its file
    /// names, type, encoding, alias and Skipped flag.
    /// </summary>
    public class DownloadAttachmentResult : lorledex.entities.Base.ResultBase
    {
        public string FeatureId {get;set;}
        public string AttachmentId { get; set; }
        public string AttachmentFilename { get; set; }
        public string AttachmentType { get; set; }
        public string AttachmentEncoding { get; set; }
        public string AttachmentSourceFilename { get; set; }
        public string AttachmentAlias { get; set; }
        public bool Skipped { get; set; }

    }

    /// <summary>
    /// Totals for a batch of attachment downloads, with the log location and the per-attachment
    /// entries in attachmentResults.
    /// </summary>
    public class DownloadAttachmentsResult : lorledex.entities.Base.ResultBase
    {
        public int AttachmentSuccessCount { get; set; }
        public int AttachmentFailureCount { get; set; }
        public int AttachmentSkippedCount { get; set; }
        public string LogFilename { get; set; }
        public string LogFolder { get; set; }

        public List<DownloadAttachmentResult> attachmentResults { get; set; }
    }

    /// <summary>
    /// Counts for an attachment upload batch, split into missing file, missing record, success,
    /// failure and skip, plus the log file path.
    /// </summary>
    public class UploadAttachmentsResult : lorledex.entities.Base.ResultBase
    {
        public int FileNotFoundCount { get; set; }
        public int RecordNotFoundCount { get; set; }
        public int AttachmentUploadSuccessCount { get; set; }
        public int AttachmentFailureCount { get; set; }
        public int AttachmentSkippedCount { get; set; }
        public string LogFile { get; set; }

    }
}
