namespace lorledex.inout;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lorledex.api.Entities;
using lorledex.api.Enums;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using lorledex.inout.NewtonsoftJson.Entities;
using Microsoft.Extensions.Logging;

/// <summary>
/// Uploads the attachments of one GeoJSON attachment file, the mirror of AttachmentDownloadWorker:
/// attachments missing on the server are created, changed ones updated and the rest skipped.
/// </summary>
public class AttachmentUploadWorker : IAttachmentUploadWorker
{
    private readonly ILogger<AttachmentUploadWorker> Logger;

    private readonly IAttachmentDataService AttachmentDataService;

    private readonly IJsonDeserializationWorker DeserializationWorker;

    public AttachmentUploadWorker(IAttachmentDataService attachmentDataService, IJsonDeserializationWorker deserializationWorker, ILogger<AttachmentUploadWorker> logger)
    {
        Logger = logger;
        AttachmentDataService = attachmentDataService;
        DeserializationWorker = deserializationWorker;
    }

    /// <summary>
    /// Each feature of the file carries the attachment id under the field's property and, from the
    /// download, the attachment's JSON file name under _fileName. The files sit in the folder named
    /// after the GeoJSON file's stem, as KpkFileWorker.ExtractAttachments lays them out.
    /// </summary>
    public async Task<UploadAttachmentsResult> ReplicateAttachments(
                           string accountId,
                           string geojsonFile,
                           string featureTypeId,
                           CancellationToken token,
                           IProgress<Tuple<UploadType, KAttachmentDetails, int>> attachmentCountProgressHandler)
    {
        Logger.LogDebug($"[ReplicateAttachments] [AccountId:{accountId}] [FeatureTypeId:{featureTypeId}] [JsonFile:'{geojsonFile}']");

        // For example, /data/out/photos.geojson gives the folder /data/out/photos.
        var attachmentFolder = Path.Combine(Path.GetDirectoryName(geojsonFile), Path.GetFileNameWithoutExtension(geojsonFile));
        var uploadResult = new UploadAttachmentsResult() { Success = true };

        // attachment id => attachment file
        var attachmentFiles = new Dictionary<string, string>();
        using (var featureReader = new GeoJSONFeatureTransformer(geojsonFile))
        {
            while (featureReader.Next())
            {
                var feature = featureReader.CurrentFeature;
                // The field's property is the one that is not a system property (_id, _fileName).
                var propertyName = feature.PropertyNames.FirstOrDefault(name => !name.StartsWith("_"));
                // The value must be a string; a number or null under that property yields no
                // attachment id.
                var attachmentId = propertyName == null ? null : feature.GetProperty(propertyName) as string;
                if (!string.IsNullOrEmpty(attachmentId))
                {
                    // A repeated attachment id keeps the last feature's file. Without _fileName,
                    // the id itself is used as the file name.
                    attachmentFiles[attachmentId] = Path.Combine(attachmentFolder, feature.GetProperty("_fileName") as string ?? attachmentId);
                }
            }
        }

        if (attachmentFiles.Count == 0)
        {
            // With no attachments the result is a success with every count at zero, and the server
            // is never called.
            return uploadResult;
        }

        // The server's metadata decides between insert, update and skip.
        var existingAttachments = await AttachmentDataService.GetAttachmentsMetadata(accountId, attachmentFiles.Keys.ToArray(), token);
        // Entries without an id are dropped. Two entries with the same id would make ToDictionary
        // throw.
        var existingById = (existingAttachments ?? new List<KAttachment>()).Where(item => item.Id != null).ToDictionary(item => item.Id);

        var processed = 0;
        foreach (var attachmentFile in attachmentFiles)
        {
            if (token.IsCancellationRequested)
            {
                // Cancellation stops the loop but still returns a result that counts only what was
                // processed.
                break;
            }
            processed += 1;

            // A missing file counts both as not found and as a failure, and it sends no progress
            // report.
            if (!File.Exists(attachmentFile.Value))
            {
                uploadResult.FileNotFoundCount += 1;
                uploadResult.AttachmentFailureCount += 1;
                Logger.LogDebug($"[ReplicateAttachments] attachment file '{attachmentFile.Value}' not found");
                continue;
            }

            var json = await File.ReadAllTextAsync(attachmentFile.Value);
            var attachment = DeserializationWorker.DeserializeSingle<KAttachment>(json);

            var uploadType = UploadType.Insert;
            lorledex.entities.Base.SaveResult saveResult = null;
            if (existingById.TryGetValue(attachmentFile.Key, out var existing))
            {
                // Equal modified values mean the server copy is current, so the upload is skipped.
                // Any difference, including null against a value, forces an update.
                uploadType = existing.Modified == attachment?.Modified ? UploadType.Skip : UploadType.Update;
            }

            if (uploadType == UploadType.Insert)
            {
                // The raw file JSON is sent, not a reserialized attachment, so the server receives
                // the content as it was written.
                saveResult = await AttachmentDataService.CreateAttachment(accountId, json);
            }
            else if (uploadType == UploadType.Update)
            {
                saveResult = await AttachmentDataService.UpdateAttachment(accountId, attachmentFile.Key, json);
            }

            if (uploadType == UploadType.Skip)
            {
                uploadResult.AttachmentSkippedCount += 1;
            }
            else if (saveResult.Success)
            {
                uploadResult.AttachmentUploadSuccessCount += 1;
            }
            else
            {
                uploadResult.AttachmentFailureCount += 1;
                Logger.LogDebug($"[ReplicateAttachments] attachment '{attachmentFile.Key}' {uploadType} failed: {saveResult.Message}");
            }

            // This is the percent of files processed, including missing ones, rounded down: 3 of 4
            // gives 75.
            attachmentCountProgressHandler.Report(new Tuple<UploadType, KAttachmentDetails, int>(uploadType, attachment?.UploadMetadata, 100 * processed / attachmentFiles.Count));
        }

        // Any failure, including a missing file, marks the whole run unsuccessful; skipped
        // attachments do not.
        if (uploadResult.AttachmentFailureCount > 0)
        {
            uploadResult.Success = false;
            uploadResult.Message = $"Failed attachment uploads: {uploadResult.AttachmentFailureCount}";
        }

        return uploadResult;
    }
}
