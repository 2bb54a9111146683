/*
 * Declares saving and loading kpk files, and extracting attachments for an already loaded result.
 */
using lorledex.api.Entities;

namespace lorledex.inout.Interfaces
{
    public interface IKpkFileWorker
    {
        Task<bool> Save(string kpkFilePath, KpkFileExportSettings settings);
        Task<KpkFileImportResult> Load(string filePath,IProgress<string> progressHandler);
        /// <summary>
        /// Progress reports a tuple of attachment field, integer and string.
        /// </summary>
        Task ExtractAttachments(string filePath, KpkFileImportResult payload, IProgress<Tuple<AttachmentField, int, string>> progressHandler);
    }
}
