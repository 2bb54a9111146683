using lorledex.entities.Base;
using lorledex.inout.NewtonsoftJson.Entities;

namespace lorledex.inout.Interfaces;

/// <summary>
/// Connects the Cougar Attachments API with attachment context operations
/// </summary>
public interface IAttachmentDataService
{
    #region Methods - get

    /// <summary>
    /// Gets attachment details (i.e. metadata and content) using a specific attachment Id
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentId">The Id of the attachment required</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>The JSON string of the requested attachment. If it doesn't exist, return null</returns>
    Task<string?> GetAttachmentSingle(string envId, string attachmentId, CancellationToken token);

    /// <summary>
    /// Gets attachment details (i.e. metadata and content) using a specific attachment Id
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentId">The Id of the attachment required</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>The KAttachment object of the requested attachment. If it doesn't exist, return null</returns>
    Task<KAttachment?> GetAttachment(string envId, string attachmentId, CancellationToken token);

    /// <summary>
    /// Gets a list of attachments given different criteria
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentIds">List of attachment Ids required</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>A collection of KAttachment that formed the search</returns>
    Task<IEnumerable<KAttachment>?> GetAttachments(string envId, string[] attachmentIds, CancellationToken token);

    /// <summary>
    /// Gets the metadata of a list of attachments given different criteria, without content
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentIds">List of attachment Ids required</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>A collection of KAttachment that formed the search, without content</returns>
    Task<IEnumerable<KAttachment>?> GetAttachmentsMetadata(string envId, string[] attachmentIds, CancellationToken token);

    #endregion

    #region Methods - ADD

    /// <summary>
    /// Creates an attachment into a given context
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentJson">The json body containing the attachment to create</param>
    /// <returns>The result of the operation</returns>
    Task<SaveResult> CreateAttachment(string envId, string attachmentJson);

    /// <summary>
    /// Creates an attachment into a given context
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachment">The attachment to create</param>
    /// <returns>The result of the operation</returns>
    Task<SaveResult> CreateAttachment(string envId, KAttachment attachment);

    #endregion

    #region Methods - Modify

    /// <summary>
    /// Updates the properties of an existing attachment
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachment">The attachment to update</param>
    /// <returns>The result of the update operation</returns>
    Task<SaveResult> UpdateAttachment(string envId, KAttachment attachment);

    /// <summary>
    /// Updates the properties of an existing attachment
    /// </summary>
    /// <param name="envId">Environment where the search will take place</param>
    /// <param name="attachmentId">Id of the attachment to update</param>
    /// <param name="attachmentJson">The json body containing the attachment to update</param>
    /// <returns>The result of the update operation</returns>
    Task<SaveResult> UpdateAttachment(string envId, string attachmentId, string attachmentJson);

    #endregion
}
