using System.Threading;

namespace lorledex.inout.Interfaces;

/// <summary>
/// Methods for the uploading of attachment (field) details.
/// </summary>
public interface IAttachmentUploadWorker
{
    /// <summary>
    /// Replicates document/photo/signature attachment (field) data to Lorledex.
    /// </summary>
    /// <param name="accountId">Destination Lorledex Account Id</param>
    /// <param name="geojsonFile">File that contains feature(s) in GeoJSON format.</param>
    /// <param name="featureTypeId">Destination Lorledex Dataset/WorkForm Id</param>
    /// <param name="token">Cancellation token.</param>
    /// <param name="attachmentCountProgressHandler">Delegate that will receive status of processed attachment.</param>
    /// <returns>Asynchronous result of uploading the attachment.</returns>
    Task<lorledex.api.Entities.UploadAttachmentsResult> ReplicateAttachments(
        string accountId,
        string geojsonFile,
        string featureTypeId,
        CancellationToken token,
        IProgress<Tuple<lorledex.api.Enums.UploadType, lorledex.inout.NewtonsoftJson.Entities.KAttachmentDetails, int>> attachmentCountProgressHandler);
} // interface IAttachmentUploadWorker
