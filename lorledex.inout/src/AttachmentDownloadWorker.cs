/*
 * Downloads the attachment named by one property of each feature in a GeoJSON working file into a
 * download folder. DownloadAttachments renames the working file to a temp_ copy and gives both
 * paths to GeoJSONFeatureTransformer, then calls DownloadAttachment for each feature in turn.
 * DownloadAttachment reuses a file already in the folder, or fetches the attachment from
 * IAttachmentDataService, either as raw JSON or as decoded data-URI bytes, with an SVG overlay
 * composited onto the image when one is present. Each per-feature result is appended to a CSV log
 * and reported through the progress handler, and the totals are counted once the loop ends.
 */
namespace lorledex.inout;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using lorledex.api.Entities;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using lorledex.inout.NewtonsoftJson.Entities;
using Microsoft.Extensions.Logging;
using Svg;

public class AttachmentDownloadWorker : IAttachmentDownloadWorker
{
    /// <summary>
    /// Row shape handed to CsvSerializer in WriteLog, one row per DownloadAttachmentResult.
    /// </summary>
    private class LogItem
    {
        [ColumnOrder(0)]
        public string FeatureId { get; set; }

        [ColumnOrder(1)]
        public string AttachmentId { get; set; }

        [ColumnOrder(2)]
        public bool Success { get; set; }

        [ColumnOrder(3)]
        public bool DownloadSkipped { get; set; }

        [ColumnOrder(4)]
        public string ErrorMessage { get; set; }

        [ColumnOrder(5)]
        public string DownloadFile { get; set; }

        /// <summary>
        /// Filled with DateTime.Now when the row is written, formatted "dd-MMM-yyyy HH:mm:ss", not
        /// with any attachment date.
        /// </summary>
        [ColumnOrder(6)]
        public string DownloadDate { get; set; }
    }

    private readonly ILogger<AttachmentDownloadWorker> Logger;

    private readonly IAttachmentDataService AttachmentDataService;

    public AttachmentDownloadWorker(IAttachmentDataService attachmentDataService, ILogger<AttachmentDownloadWorker> logger)
    {
        Logger = logger;
        AttachmentDataService = attachmentDataService;
    }

    public async Task<DownloadAttachmentsResult> DownloadAttachments(
                           string envId,
                           ArrayPropertyResult field,
                           string downloadFolder,
                           bool saveAsJson,
                           bool excludePhotoFooter,
                           string logFolder,
                           CancellationToken token,
                           IProgress<Tuple<DownloadAttachmentResult, int>> attachmentCountProgressHandler)
    {
        // A null logFolder turns off CSV logging; the result still records the log file name.
        var excludeLogFolder = logFolder == null;

        var jsonFile = field.WorkingFile;
        // The log name comes from the working file, e.g. "parcels.json" gives "parcels_LOG.CSV";
        // every feature appends to this same file.
        var logFilename = Path.GetFileNameWithoutExtension(jsonFile) + "_LOG.CSV";
        var propertyName = field.PropertyName;

        Logger.LogDebug($"[DownloadAttachments] [AccountId:{envId}] [Field:{propertyName}] [JsonFile:'{jsonFile}']");

        if (!Directory.Exists(downloadFolder))
        {
            Directory.CreateDirectory(downloadFolder);
        }

        // The temp copy sits beside the working file, e.g. "temp_parcels.json"; File.Move with two
        // arguments throws if that file already exists.
        var tempFile = Path.Combine(Path.GetDirectoryName(jsonFile), "temp_" + Path.GetFileName(jsonFile));

        // The move has to happen before the transformer is built, because the original path is
        // passed to it as the second argument.
        File.Move(jsonFile, tempFile);

        var downloadResult = new DownloadAttachmentsResult() { Success = true, AttachmentSuccessCount = 0, AttachmentFailureCount = 0, AttachmentSkippedCount = 0 };

        downloadResult.attachmentResults = new List<DownloadAttachmentResult>();

        // The feature count from the field is the denominator for the percentage below.
        var featuresCount = field.Count;

        using (var featureReader = new GeoJSONFeatureTransformer(tempFile, jsonFile))
        {
            while (featureReader.Next())
            {
                var attachmentDownload = await DownloadAttachment(envId,
                                                                         featureReader.CurrentFeature,
                                                                         propertyName,
                                                                         downloadFolder,
                                                                         saveAsJson,
                                                                         excludePhotoFooter,
                                                                         token);

                downloadResult.attachmentResults.Add(attachmentDownload);

                if (!excludeLogFolder)
                {
                    // Logging one result per call appends a row as soon as each feature finishes,
                    // rather than once at the end.
                    await WriteLog(new List<DownloadAttachmentResult> { attachmentDownload }, Path.Combine(logFolder, logFilename));
                }

                // Integer arithmetic, e.g. 3 of 8 features gives 300 / 8 = 37.
                var percentComplete = 100 * downloadResult.attachmentResults.Count / featuresCount;

                attachmentCountProgressHandler.Report(new Tuple<DownloadAttachmentResult, int>(attachmentDownload, percentComplete));

                // Cancellation is checked only after the current feature has been downloaded,
                // logged and reported.
                if (token.IsCancellationRequested)
                {
                    break;
                }

            };
        }

        // A skipped result has Success true, so it counts both here and in AttachmentSkippedCount;
        // a failure is any result with Success false.
        downloadResult.AttachmentSuccessCount = downloadResult.attachmentResults.Where(result => result.Success).Count();
        downloadResult.AttachmentFailureCount = downloadResult.attachmentResults.Where(result => !result.Success).Count();
        downloadResult.AttachmentSkippedCount = downloadResult.attachmentResults.Where(result => result.Skipped).Count();
        downloadResult.LogFilename = logFilename;
        downloadResult.LogFolder = logFolder;

        if (downloadResult.AttachmentFailureCount > 0)
        {
            downloadResult.Success = false;
            downloadResult.Message = $"Failed attachment downloads: {downloadResult.AttachmentFailureCount}";
        }

        return downloadResult;
    }

    /// <summary>
    /// Never throws for download problems; failures are reported through Success false and Message,
    /// and the feature gets a _fileName property unless the id is refused or the download is
    /// cancelled.
    /// </summary>
    private async Task<DownloadAttachmentResult> DownloadAttachment(
                                                      string envId,
                                                      GeoJSONFeature feature,
                                                      string propertyName,
                                                      string downloadFolder,
                                                      bool saveAsJson,
                                                      bool excludePhotoFooter,
                                                      CancellationToken token)
    {

        // Starts as a failure; each path that succeeds sets Success true explicitly.
        var attachmentDownloadResult = new DownloadAttachmentResult() { Success = false, Skipped = false };

        // A non-string property value also gives null here, which leads to the refusal below.
        var attachmentId = feature.GetProperty(propertyName) as string;

        // An empty or missing id gives the folder itself, which the check below refuses.
        var fileName = Path.Combine(downloadFolder, attachmentId ?? string.Empty);

        // These values are read from the feature before any download; SetFeatureProperties updates
        // the feature later but not this result.
        attachmentDownloadResult.FeatureId = feature.GetProperty("_id") as string;
        attachmentDownloadResult.AttachmentId = attachmentId;
        attachmentDownloadResult.AttachmentFilename = fileName;
        attachmentDownloadResult.AttachmentType = feature.GetProperty("_type") as string;
        attachmentDownloadResult.AttachmentEncoding = feature.GetProperty("_encoding") as string;
        attachmentDownloadResult.AttachmentSourceFilename = feature.GetProperty("_source_filename") as string;
        attachmentDownloadResult.AttachmentAlias = feature.GetProperty("_source_alias") as string;

        Logger.LogDebug($"[DownloadAttachment:{attachmentDownloadResult.AttachmentType}] [FeatureId:{attachmentDownloadResult.FeatureId}] [AttachmentId:{attachmentId}]");

        // Refuses ids that resolve outside the folder, such as one starting with "..". The method
        // returns before _fileName is added to the feature.
        if (!IsInsideFolder(downloadFolder, fileName))
        {
            attachmentDownloadResult.Message = $"Attachment Id '{attachmentId}' does not resolve to a file inside the download folder";
            return attachmentDownloadResult;
        }

        var possibleFiles = new string[] { };

        await Task.Run(() =>
        {
            // The pattern matches the id with any extension, e.g. "abc.jpg" or "abc.json", so
            // files saved by an earlier run are found.
            possibleFiles = Directory.GetFiles(downloadFolder, attachmentId + ".*");
        });

        // Only a single match is reused; no match, or several, leads to a fresh download.
        if (possibleFiles.Length == 1)
        {
            fileName = possibleFiles[0];

            attachmentDownloadResult.AttachmentFilename = fileName;
            attachmentDownloadResult.Success = true;
            attachmentDownloadResult.Skipped = true;
            attachmentDownloadResult.Message = $"Warning: file '{fileName}' already exists and attachment will not be downloaded";
        }
        else
        {
            // The token is checked only when a download is needed, so existing files are still
            // reported after cancellation. This return also skips _fileName.
            if (token.IsCancellationRequested)
            {
                attachmentDownloadResult.Message = $"Download cancelled";
                return attachmentDownloadResult;
            }

            try
            {
                if (saveAsJson)
                {
                    // CancellationToken.None is passed, so a request that has started is not cut
                    // short by the caller's token.
                    var jsonResult = AttachmentDataService.GetAttachmentSingle(envId, attachmentId, CancellationToken.None);
                    await Task.WhenAll(new[] { jsonResult });

                    if (jsonResult.IsCompleted && jsonResult.Result != null)
                    {
                        var json = jsonResult.Result;

                        try
                        {
                            // Saved as "<id>.json", e.g. "abc.json", which the file search above
                            // finds on the next run. File.CreateText replaces an existing file.
                            fileName = Path.Combine(downloadFolder, $"{attachmentId}.json");

                            using (var writer = File.CreateText(fileName))
                            {
                                await writer.WriteAsync(json);
                                await writer.FlushAsync();
                            }

                            attachmentDownloadResult.AttachmentFilename = fileName;
                            attachmentDownloadResult.Success = true;
                        }
                        catch (Exception ex)
                        {
                            attachmentDownloadResult.Message = $"Error writing attachment to file '{fileName}': {ex.Message}";
                        }
                    }
                    else
                    {
                        attachmentDownloadResult.Message = $"Attachment Id '{attachmentId}' not found in database";
                    }
                }
                else
                {
                    var result = AttachmentDataService.GetAttachment(envId, attachmentId, CancellationToken.None);
                    await Task.WhenAll(new[] { result });

                    if (result.IsCompleted)
                    {
                        if (result.Result != null)
                        {
                            var attachment = result.Result;

                            // Runs before the data is checked, so the feature gets the attachment
                            // metadata even when the data is empty or cannot be decoded.
                            SetFeatureProperties(feature, attachment);

                            if (!string.IsNullOrEmpty(attachment.Data))
                            {
                                try
                                {
                                    var contentExtension = string.Empty;

                                    var decodedBytes = DecodeBytes(attachment, out contentExtension);

                                    // Uses the Id returned by the service and the extension taken
                                    // from the data header, e.g. Id "abc" with header
                                    // "data:image/png;base64" gives "abc.png".
                                    fileName = Path.Combine(downloadFolder, $"{attachment.Id}.{contentExtension}");

                                    // Checked again because both the Id and the extension now come
                                    // from the service. This exception is caught by the outer
                                    // catch and reported as a decoding error.
                                    if (!IsInsideFolder(downloadFolder, fileName))
                                    {
                                        throw new InvalidDataException($"File name '{fileName}' does not resolve to a file inside the download folder");
                                    }

                                    try
                                    {
                                        // The lambda sets result fields on a pool thread; awaiting
                                        // it makes those writes visible before the result is read.
                                        await Task.Run(() =>
                                        {
                                            // Compositing is done only when Details, Overlay and a
                                            // non-empty SVG are all present; otherwise the decoded
                                            // bytes are written as they are.
                                            if (attachment.Details != null && attachment.Details.Overlay != null && !string.IsNullOrEmpty(attachment.Details.Overlay.SVG))
                                            {
                                                try
                                                {
                                                    SaveCompositeImageAndOverlay(fileName, decodedBytes, attachment.Details, excludePhotoFooter);

                                                    attachmentDownloadResult.AttachmentFilename = fileName;
                                                    attachmentDownloadResult.Success = true;
                                                }
                                                catch (ApplicationException ex)
                                                {
                                                    // SaveCompositeImageAndOverlay has already written
                                                    // the plain photo before throwing this, so the
                                                    // attachment counts as a success with a warning.
                                                    // Other ApplicationExceptions go to the catch that
                                                    // follows.
                                                    if (ex.Message.StartsWith("Overlay render failed"))
                                                    {
                                                        attachmentDownloadResult.Message = $"The base image has been exported only as there was an error rendering the overlay '{fileName}': {ex.InnerException.Message}";
                                                        attachmentDownloadResult.AttachmentFilename = fileName;
                                                        attachmentDownloadResult.Success = true;
                                                    }
                                                    else
                                                    {
                                                        throw ex;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                File.WriteAllBytes(fileName, decodedBytes);

                                                attachmentDownloadResult.AttachmentFilename = fileName;
                                                attachmentDownloadResult.Success = true;
                                            }
                                        });

                                    }
                                    catch (Exception e)
                                    {
                                        attachmentDownloadResult.Message = $"Error writing attachment to file '{fileName}': {e.Message}";
                                    }
                                }
                                catch (Exception e)
                                {
                                    attachmentDownloadResult.Message = $"Error decoding attachment bytes: {e.Message}";
                                }
                            }
                            else
                            {
                                attachmentDownloadResult.Message = $"Attachment data '{attachmentId}' not found in data store";
                            }
                        }
                        else
                        {
                            attachmentDownloadResult.Message = $"Attachment Id '{attachmentId}' not found in database";
                        }
                    }
                    else
                    {
                        if (result.Exception != null)
                        {
                            attachmentDownloadResult.Message = $"Error downloading attachment '{attachmentId}' from database: {result.Exception.Message}";
                        }
                        else
                        {
                            attachmentDownloadResult.Message = $"Error downloading attachment '{attachmentId}' from database: {"No exception thrown"}";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // ConcatExMessages flattens the whole InnerException chain into the message.
                attachmentDownloadResult.Message = $"Error downloading attachment '{attachmentId}' from database: {ConcatExMessages(e)}";
            }

        }

        // Also runs after failures, using whatever path was built last, e.g. "abc" with no
        // extension when the fetch failed; only the name part is stored.
        feature.AddProperty("_fileName", Path.GetFileName(fileName));

        return attachmentDownloadResult;
    }

    /// <summary>
    /// Decodes the photo, renders the SVG overlay, fits the photo to it, and draws photo then
    /// overlay at the origin onto a canvas as wide as the overlay. With excludePhotoFooter the
    /// canvas is 80 px shorter, e.g. an overlay of 1024x848 gives 1024x768, which cuts off the
    /// bottom strip. Any failure inside the try writes the raw photo bytes to fileName and throws
    /// an ApplicationException starting "Overlay render failed", which the caller matches by
    /// prefix. The photo is decoded outside the try, so an undecodable photo throws its own
    /// exception instead.
    /// </summary>
    private static void SaveCompositeImageAndOverlay(
                                    string fileName,
                                    byte[] photoArray,
                                    KAttachmentDetails attachmentDetails,
                                    bool excludePhotoFooter)
    {
        var overlay = attachmentDetails.Overlay.SVG;
        var metadata = attachmentDetails.ImageMetadata;

        using (var photoBitmap = ConvertByteArrayToBitmap(photoArray))
        {
            try
            {
                // load the overlay and modify the size of the base image to fit the overlay
                using (var overlayBitmap = ConvertSvgToBitmap(overlay))
                using (var adjustedPhotoBitmap = GetNewBaseImage(photoBitmap, overlayBitmap))
                {
                    //create a bitmap up to the size of the photofooter

                    var height = excludePhotoFooter ? overlayBitmap.Height - 80 : overlayBitmap.Height;

                    using (var joinedBitmap = new Bitmap(overlayBitmap.Width, height, PixelFormat.Format32bppPArgb))
                    {
                        using (var g = Graphics.FromImage(joinedBitmap))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            // SourceOver lets the photo show through the transparent parts of the
                            // overlay.
                            g.CompositingMode = CompositingMode.SourceOver;
                            g.DrawImage(adjustedPhotoBitmap, 0, 0, adjustedPhotoBitmap.Width, adjustedPhotoBitmap.Height);
                            g.DrawImage(overlayBitmap, 0, 0);
                        }

                        // libgdiplus sets no properties on an in-memory bitmap ("Property is not
                        // supported"); the composite is then saved without the metadata.
                        try { ExifWorker.AddImageMetaData(metadata, joinedBitmap); } catch (ArgumentException) { }

                        // The encoder is chosen from the extension that DecodeBytes took from the
                        // data header.
                        joinedBitmap.Save(fileName, formatForFileName(fileName));
                    }
                }
            }
            catch (Exception e)
            {
                File.WriteAllBytes(fileName, photoArray);

                throw new ApplicationException("Overlay render failed : " + e.Message, e);
            }
        }
    }

    /// <summary>
    /// Scales the photo up only when it is narrower than the overlay, keeping its aspect ratio,
    /// onto a canvas the size of the overlay. For example, a 640x480 photo with a 1280x1000 overlay
    /// scales by 2 to 1280x960, leaving the bottom 40 px empty. A photo at least as wide as the
    /// overlay is copied at its own size, and anything beyond the composite canvas is cut off when
    /// drawn.
    /// </summary>
    private static Bitmap GetNewBaseImage(Bitmap baseImage, Bitmap overlayImage)
    {
        if (baseImage.Width < overlayImage.Width)
        {
            // the overlay is larger than the baseimage so we will resize the baseimage to fit the overlay exaclty
            var newWidth = overlayImage.Width;
            var newHeight = overlayImage.Height;

            using (var bitmap = new Bitmap(newWidth, newHeight))
            {
                // work out the scale
                double scale = (double)newWidth / baseImage.Width;

                // scale the width and the height
                int scaleX = (int)(baseImage.Width * scale);
                int scaleY = (int)(baseImage.Height * scale);

                using (var g = Graphics.FromImage(bitmap))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.CompositingQuality = CompositingQuality.HighQuality;

                    g.DrawImage(baseImage, new Rectangle(0, 0, scaleX, scaleY));
                }

                // A copy is returned because the working bitmap is disposed when the using block
                // ends.
                return new Bitmap(bitmap);
            }
        }

        // Returns a copy so the caller can dispose it separately from the decoded photo.
        return new Bitmap(baseImage);
    }

    /// <summary>
    /// Both paths are made absolute before comparing, and the comparison ignores case. Adding the
    /// trailing separator stops a sibling folder from matching, e.g. "C:\dl\" is not a prefix of
    /// "C:\dl2\x". It also means the folder path itself is refused.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        var basePath = Path.GetFullPath(folder);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unlisted extension falls back to PNG, e.g. ".webp" is saved PNG-encoded under
    /// that name.
    /// </summary>
    private static ImageFormat formatForFileName(string fileName)
    {
        if (Path.HasExtension(fileName))
        {
            var extension = Path.GetExtension(fileName).ToLower();

            switch (extension)
            {
                case ".bmp": return ImageFormat.Bmp;
                case ".gif": return ImageFormat.Gif;
                case ".jpeg": return ImageFormat.Jpeg;
                case ".jpg": return ImageFormat.Jpeg;
                case ".tiff": return ImageFormat.Tiff;
                default: return ImageFormat.Png;
            }
        }

        return ImageFormat.Png;
    }

    private static Bitmap ConvertSvgToBitmap(string svg)
    {
        // Rewrites only this exact attribute pair, exchanging the values, so that text marked this
        // way is drawn bold.
        svg = svg.Replace("font-style=\"bold\" font-weight=\"normal\"", "font-style=\"normal\" font-weight=\"bold\"");

        using (var stream = new MemoryStream(Encoding.Default.GetBytes(svg)))
        {
            var svgDocument = SvgDocument.Open<SvgDocument>(stream);

            // Draw renders the document to a new bitmap, which the caller disposes.
            return svgDocument.Draw();
        }
    }

    private static Bitmap ConvertByteArrayToBitmap(byte[] array)
    {
        using (MemoryStream ms = new MemoryStream(array))
        using (var bitmap = new Bitmap(ms))
        {
            // Bitmap can need its source stream for its whole life, so a copy made while the
            // stream is open is returned.
            return new Bitmap(bitmap);
        }
    }

    /// <summary>
    /// Splits a data URI into its header and payload. For "data:image/png;base64,...", the header
    /// before the first comma splits on ':' and ';' into "data", "image/png" and "base64", and the
    /// first part with exactly one '/' gives "png"; otherwise "jpg" is kept. With no comma at all,
    /// Substring gets -1 and throws, and the exception is logged and rethrown.
    /// </summary>
    private byte[] DecodeBytes(KAttachment attachment, out string contentExtension)
    {
        try
        {
            contentExtension = "jpg";

            // try to derive the content extension from the data
            var dataHeaders = attachment.Data.Substring(0, attachment.Data.IndexOf(",")).Split(new char[] { ':', ';' });

            foreach (string dataHeader in dataHeaders)
            {
                var splits = dataHeader.Split('/');
                if (splits.Length == 2)
                {
                    contentExtension = splits[1];
                    break;
                }
            }

            var base64 = attachment.Data.Substring(attachment.Data.IndexOf(",") + 1);

            // Everything after the first run of '=' padding is dropped, e.g. "xxxx==yy" becomes
            // "xxxx==". A run that reaches the end of the string is left as it is.
            var index = base64.IndexOf("=");

            if (index > -1)
            {
                for (int i = index; i < base64.Length - 1; i++)
                {
                    if (base64[i + 1] != '=')
                    {
                        base64 = base64.Substring(0, i + 1);
                        break;
                    }
                }
            }

            return Convert.FromBase64String(base64);
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Details takes precedence over UploadMetadata. Every key is written, even as null, so each
    /// feature ends up with the same property set. The three dates are converted to local time and
    /// formatted "yyyy/MM/dd HH:mm:ss" with the invariant culture, while ServerCreated is stored
    /// unformatted.
    /// </summary>
    private static void SetFeatureProperties(GeoJSONFeature feature, KAttachment attachment)
    {
        feature.AddProperty("_feature_id", attachment.FeatureId);
        feature.AddProperty("_created_by", attachment.CreatedBy);
        feature.AddProperty("_modified_by", attachment.ModifiedBy);

        if (attachment.Details != null)
        {
            feature.AddProperty("_alias", attachment.Details.Alias);
            feature.AddProperty("_type", attachment.Details.Type);
            feature.AddProperty("_encoding", attachment.Details.Encoding);
            feature.AddProperty("_source_filename", attachment.Details.SourceFilename);
        }
        else
        {
            if (attachment.UploadMetadata != null)
            {
                feature.AddProperty("_alias", attachment.UploadMetadata.Alias);
                feature.AddProperty("_type", attachment.UploadMetadata.Type);
                feature.AddProperty("_encoding", attachment.UploadMetadata.Encoding);
                feature.AddProperty("_source_filename", attachment.UploadMetadata.SourceFilename);
            }
            else
            {
                feature.AddProperty("_alias", null);
                feature.AddProperty("_type", null);
                feature.AddProperty("_encoding", null);
                feature.AddProperty("_source_filename", null);
            }
        }

        if (attachment.Created.HasValue)
        {
            feature.AddProperty("_created", attachment.Created.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        else
        {
            feature.AddProperty("_created", null);
        }

        if (attachment.Modified.HasValue)
        {
            feature.AddProperty("_modified", attachment.Modified.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        else
        {
            feature.AddProperty("_modified", null);
        }

        if (attachment.SyncDate.HasValue)
        {
            feature.AddProperty("_sync_date", attachment.SyncDate.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        else
        {
            feature.AddProperty("_sync_date", null);
        }

        if (attachment.ServerCreated.HasValue)
        {
            feature.AddProperty("_server_created", attachment.ServerCreated.Value);
        }
        else
        {
            feature.AddProperty("_server_created", null);
        }
    }

    private async Task WriteLog(
          List<DownloadAttachmentResult> attachmentResults,
          string logFile)
    {
        var logItems = new List<LogItem>();

        foreach (var attachmentResult in attachmentResults)
        {
            logItems.Add(new LogItem
            {
                FeatureId = attachmentResult.FeatureId,
                AttachmentId = attachmentResult.AttachmentId,
                Success = attachmentResult.Success,
                DownloadSkipped = attachmentResult.Skipped,
                ErrorMessage = attachmentResult.Message,
                DownloadFile = attachmentResult.AttachmentFilename,
                DownloadDate = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss")
            });
        }

        try
        {
            // Checked before the stream is opened, because FileMode.Append creates the file; so
            // the header row is written only on the first call.
            var header = !File.Exists(logFile);

            using (TextWriter tw = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write)))
            {
                await CsvSerializer.SerializeAsync<LogItem>(tw, logItems, header, true);
                await tw.FlushAsync();
                tw.Close();
            }

        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so a log failure never stops the downloads.
            Logger.LogError($"[Error writing log file '{logFile}': {e.Message}]");
        }
    }


    /// <summary>
    /// Recurses down the InnerException chain, e.g. "A InnerException: B InnerException: C".
    /// </summary>
    private string ConcatExMessages(Exception ex, string separator = " InnerException: ")
    {
        if (ex.InnerException == null) return ex.Message;
        else return ex.Message + separator + ConcatExMessages(ex.InnerException, separator);
    }

}
