using System.Threading;

namespace lorledex.inout.Interfaces;

/// <summary>
/// Methods for the downloading of field attachments.
/// </summary>
public interface IAttachmentDownloadWorker
{
    /// <summary>
    /// Downloads all field attachments of types Document/Photo/Signature and writes them to directory.
    /// </summary>
    /// <param name="AccountId">Lorledex Account Id</param>
    /// <param name="field">Field with attachment id, content type and name</param>
    /// <param name="downloadFolder">Target folder for Download</param>
    /// <param name="saveAsJson">When true, the attachment's JSON is saved instead of its decoded content.</param>
    /// <param name="excludePhotoFooter">Used if the attachment content is Photo. Otherwise, ignored.</param>
    /// <param name="logFolder">Folder to write log file</param>
    /// <param name="token">Cancellation token for user cancellation</param>
    /// <param name="attachmentCountProgressHandler">Delegate that will receive count of processed attachments</param>
    /// <returns>Result</returns>
    Task<lorledex.api.Entities.DownloadAttachmentsResult> DownloadAttachments(
        string AccountId,
        lorledex.api.Entities.ArrayPropertyResult field,
        string downloadFolder,
        bool saveAsJson,
        bool excludePhotoFooter,
        string logFolder,
        CancellationToken token,
        IProgress<Tuple<lorledex.api.Entities.DownloadAttachmentResult, int>> attachmentCountProgressHandler);
} // interface IAttachmentDownloadWorker
