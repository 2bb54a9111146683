/*
 * Packs dataset definitions, feature-collection JSON files and photo, document and signature
 * attachments into a zip-based KPK package, and unpacks them again into a temporary folder. Each
 * JSON payload is GZip-compressed inside a zip entry that itself is stored uncompressed, while
 * attachment files are stored as plain zip entries. Saving consumes its inputs: every source file,
 * and the folders holding them, are deleted once written into the archive. Load must run before
 * ExtractAttachments on the same instance, because it sets the temporary folder that extraction
 * writes into. ExtractAttachments also reads the definitions from the result Load returned.
 */
using lorledex.api.Entities;
using lorledex.helper;
using lorledex.inout.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace lorledex.inout.FileWorkers
{
    public class KpkFileWorker :  IKpkFileWorker
    {
        /// <summary>
        /// Set only by Load. ExtractFeatureCollectionJsonFiles and ExtractAttachmentFields throw
        /// ArgumentException while it is null or empty.
        /// </summary>
        private string _tempFolder;

        /// <summary>
        /// Root entry names. KPKFILE_KEY holds the multi-definition payload written by the settings
        /// overload of Save. DATASET_DEFINITION_KEY holds the single definition written by the
        /// other overload.
        /// </summary>
        private static string KPKFILE_KEY = "KpkFile";
        private static string DATASET_DEFINITION_KEY = "DatasetDef";

        /// <summary>
        /// Feature-collection entries sit directly under this folder, one per file, with no
        /// extension in the entry name.
        /// </summary>
        private static string DATA_FOLDER_KEY = "Data";

        /// <summary>
        /// Attachment folder names. Each attachment field is stored as
        /// "&lt;folder&gt;/&lt;name&gt;.data" (gzipped JSON) plus its raw files under
        /// "&lt;folder&gt;/&lt;name&gt;/".
        /// </summary>
        private static string PHOTO_FOLDER_KEY = "Photos";
        private static string DOCUMENT_FOLDER_KEY = "Documents";
        private static string SIGNATURE_FOLDER_KEY = "Signatures";

        public KpkFileWorker()
        {
        }

        /// <summary>
        /// Writes a package holding only the DatasetDef entry; ExtractKpkFileDefs wraps it into a
        /// one-item KpkFileDefinitions on load.
        /// </summary>
        public async Task Save(string filePath, DatasetDefinitionWrapper datasetDefinition)
        {
            try
            {
                // The old file has to go first because FileMode.CreateNew below throws if the path
                // already exists.
                await FileHelper.Delete(filePath);

                var ser_options = new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
                var json = JsonSerializer.Serialize(datasetDefinition, ser_options);
                var datasetDefJson = Encoding.UTF8.GetBytes(json);

                using (var fs = new FileStream(filePath, FileMode.CreateNew))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Create, false))
                {
                    // The zip level stores the bytes as is because the JSON is already
                    // GZip-compressed; the reader must decompress with GZipStream, not just read
                    // the entry.
                    var defEntry = za.CreateEntry(DATASET_DEFINITION_KEY, CompressionLevel.NoCompression);
                    using (var entryStream = defEntry.Open())
                    using (var zs = new GZipStream(entryStream, CompressionMode.Compress, false))
                    {
                        await zs.WriteAsync(datasetDefJson, 0, datasetDefJson.Length);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Writes a full package: the KpkFile definitions entry, then Data entries, then Photos,
        /// Documents and Signatures. It returns true on success and false when the path, the
        /// settings or the definitions are missing; I/O and serialization errors propagate.
        /// </summary>
        public async Task<bool> Save(string kpkFilePath, KpkFileExportSettings settings)
        {
            try
            {
                // This early return happens before any file is deleted or created, so a false
                // result leaves the disk untouched.
                if (string.IsNullOrEmpty(kpkFilePath) || settings == null || settings.Definitions == null)
                {
                    return false;
                }

                await FileHelper.Delete(kpkFilePath);
                
                var ser_options = new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
  
                var json = JsonSerializer.Serialize(settings.Definitions, ser_options);
                var kpkFileDefinitionsJson = Encoding.UTF8.GetBytes(json);
                using (var fs = new FileStream(kpkFilePath, FileMode.CreateNew))
                using (var zipArchive = new ZipArchive(fs, ZipArchiveMode.Create, false))
                {
                    // In ZipArchiveMode.Create only one entry stream may be open at a time, so
                    // each entry's stream is closed before the next CreateEntry.
                    var kpkFileEntry = zipArchive.CreateEntry(KPKFILE_KEY, CompressionLevel.NoCompression);
                    using (var entryStream = kpkFileEntry.Open())
                    {
                        using (var zs = new GZipStream(entryStream, CompressionMode.Compress, false))
                        {
                            await zs.WriteAsync(kpkFileDefinitionsJson, 0, kpkFileDefinitionsJson.Length);
                        }
                    }

                    // A null list simply means the package has no Data entries; Load then returns
                    // an empty list of feature-collection files.
                    if (settings.FeatureCollectionJsonFiles != null)
                    {
                        foreach (var featureCollectionFilePath in settings.FeatureCollectionJsonFiles)
                        {
                            // The entry name drops the file extension, and Load adds ".json" back.
                            // For example, "x/roads.json" becomes entry "Data/roads" and is
                            // restored as "<temp>/roads.json". Path.Combine uses the platform
                            // separator, so the loader reads '\\' and '/' alike (EntryFolder).
                            var entryKey = Path.Combine(DATA_FOLDER_KEY, Path.GetFileNameWithoutExtension(featureCollectionFilePath));
                            // A file whose name differs only in extension from another gives the
                            // same entry name, so both would be written as separate entries with
                            // one name.
                            var dataEntry = zipArchive.CreateEntry(entryKey, CompressionLevel.NoCompression);
                            using (var entryStream = dataEntry.Open())
                            {
                                using (var featureCollectionFileStream = new FileStream(featureCollectionFilePath, FileMode.Open, FileAccess.Read))
                                {
                                    using (var zs = new GZipStream(entryStream, CompressionMode.Compress, false))
                                    {
                                        await featureCollectionFileStream.CopyToAsync(zs);
                                    }
                                }
                            }
                            // After copying, the source file is deleted, and then its entire
                            // containing folder is deleted recursively, including any other files
                            // in it. Callers must not keep anything they need in that folder.
                            await FileHelper.Delete(featureCollectionFilePath);
                            await Task.Run(() =>
                            {
                                var featureCollectionFolder = Path.GetDirectoryName(featureCollectionFilePath);
                                if (Directory.Exists(featureCollectionFolder))
                                {
                                    Directory.Delete(featureCollectionFolder, true);
                                }
                            });
                        }
                    }

                    // save all the attachments
                    await Task.Run(async () =>
                    {
                        // The three steps run one after another, never concurrently, which the
                        // single ZipArchive in Create mode requires. The archive is disposed only
                        // after all of them finish, because the await is inside the using block.
                        await SavePhotos(settings, zipArchive);
                        await SaveDocuments(settings, zipArchive);
                        await SaveSignatures(settings, zipArchive);
                    });
                }
                // Reached only after the using blocks have disposed the archive and file stream,
                // so the central directory is already written when true is returned.
                return true;
            }
            catch(Exception)
            {
                throw;
            }
        }

        private static async Task MoveLogFiles(string folder, IEnumerable<AttachmentResult> attachResults)
        {
            foreach (var attachment in attachResults)
            {
                var destinationLogFiles = new List<string>();
                foreach (var logFile in attachment.LogFilenames)
                {
                    var destinationLogFilePath = Path.Combine(folder, logFile);
                    await FileHelper.Delete(destinationLogFilePath);
                    using (var sourceStream = File.Open(Path.Combine(attachment.LogFolder, logFile), FileMode.Open))
                    {
                        using (var destinationStream = File.Create(destinationLogFilePath))
                        {
                            await sourceStream.CopyToAsync(destinationStream);
                        }
                        destinationLogFiles.Add(destinationLogFilePath);
                    }
                }
                attachment.LogFolder = folder;
            }
        }

        /// <summary>
        /// Sets up a fresh temporary folder, reads the definitions and extracts the Data entries
        /// into it. It returns their paths together with the definitions. Attachments are left for
        /// ExtractAttachments, which expects this result as its payload.
        /// </summary>
        public async Task<KpkFileImportResult> Load(string filePath, IProgress<string> progressHandler)
        {
            try
            {
                var kpkFileDefs = new KpkFileDefinitions();
                var dataFileLocations = new List<string>();

                // This must happen before the extraction calls below, which refuse to run without
                // _tempFolder.
                this._tempFolder = await PathHelper.InitExportFolderAsync();
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Read, false))
                {
                    progressHandler.Report("Extracting definitions");
                    // Reads whichever definition entry the package has; a package with neither
                    // entry fails here.
                    kpkFileDefs = await ExtractKpkFileDefs(za);
                    // Returns "<temp>/<entryName>.json" for each Data entry, in archive order.
                    dataFileLocations = await ExtractFeatureCollectionJsonFiles(za, progressHandler);
                }

                return new KpkFileImportResult
                {
                    Definitions = kpkFileDefs,
                    FeatureCollectionJsonFiles = dataFileLocations
                };
            }
            catch(Exception ex)
            {
                // Every failure, including a missing file, bad JSON or a null progressHandler, is
                // wrapped in this one message with the cause kept as InnerException.
                throw new Exception("Not a valid KPK file OR file not found", ex);
            }
        }

        /// <summary>
        /// Extracts the three attachment kinds in the order photos, documents, signatures and fixes
        /// their DataSetId from payload.Definitions. It then stores the lists on payload, so
        /// payload must be a non-null result of Load on this same instance.
        /// </summary>
        public async Task ExtractAttachments(string filePath, KpkFileImportResult payload, IProgress<Tuple<AttachmentField, int, string>> progressHandler)
        {
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Read, false))
                {
                    var photoFields = new List<AttachmentField>();
                    var documentFields = new List<AttachmentField>();
                    var signatureFields = new List<AttachmentField>();

                    // Only entries directly inside the Photos folder count as field JSON entries.
                    // Files inside "Photos/<name>/" have the folder "Photos/<name>" and are picked
                    // up later per field. Entries with an empty Name are folder entries and are
                    // skipped.
                    var photoEntries = za.Entries.Where(currEntry => EntryFolder(currEntry.FullName) == PHOTO_FOLDER_KEY)
                                                .Where(currEntry => !string.IsNullOrEmpty(currEntry.Name));
                    // This adapts the two-item progress of ExtractAttachmentFields to the caller's
                    // three-item form, with a tag naming the kind. Progress<T> runs the callback
                    // through the captured synchronization context, so reports may arrive after
                    // the extraction step has moved on.
                    var photoProgress = new Progress<Tuple<AttachmentField, int>>(progress => {
                        progressHandler.Report(new Tuple<AttachmentField, int, string>(progress.Item1, progress.Item2, "photo"));
                    });
                    photoFields = await this.ExtractAttachmentFields(za, photoEntries, photoProgress);

                    var documentEntries = za.Entries.Where(currEntry => EntryFolder(currEntry.FullName) == DOCUMENT_FOLDER_KEY)
                                                 .Where(currEntry => !string.IsNullOrEmpty(currEntry.Name));
                    var documentProgress = new Progress<Tuple<AttachmentField, int>>(progress => {
                        progressHandler.Report(new Tuple<AttachmentField, int, string>(progress.Item1, progress.Item2, "document"));
                    });
                    documentFields = await this.ExtractAttachmentFields(za, documentEntries, documentProgress);

                    var signatureEntries = za.Entries.Where(currEntry => EntryFolder(currEntry.FullName) == SIGNATURE_FOLDER_KEY)
                                                .Where(currEntry => !string.IsNullOrEmpty(currEntry.Name));
                    var signatureProgress = new Progress<Tuple<AttachmentField, int>>(progress => {
                        progressHandler.Report(new Tuple<AttachmentField, int, string>(progress.Item1, progress.Item2, "signature"));
                    });
                    signatureFields = await this.ExtractAttachmentFields(za, signatureEntries, signatureProgress);

                    // update the attachment fields dataset id using the data from the dataset definitions
                    UpdateAttachmentDatasetIds(payload.Definitions, photoFields);
                    // This runs after all three extractions, so every list still holds the
                    // provisional DataSetId taken from the entry name until this point.
                    UpdateAttachmentDatasetIds(payload.Definitions, documentFields);
                    UpdateAttachmentDatasetIds(payload.Definitions, signatureFields);

                    // save the information to the final payload
                    payload.PhotoFields = photoFields;
                    payload.DocumentFields = documentFields;
                    payload.SignatureFields = signatureFields;
                }
            }
            catch(Exception ex)
            {
                // Any failure, including ArgumentException from a missing _tempFolder when Load
                // was not called first, surfaces with this message and the cause as
                // InnerException.
                throw new Exception("Not a valid KPK file", ex);
            }
        }

        /// <summary>
        /// The folder part of an entry name, read with '/' for '\' as a package written on Windows
        /// separates with '\'. For example, "Photos\12_Pic\a.png" gives "Photos/12_Pic".
        /// </summary>
        private static string EntryFolder(string entryName)
        {
            var name = entryName.Replace('\\', '/');
            // A root entry such as "KpkFile" has no separator and gives "", so it never matches
            // any folder key.
            return name.Contains('/') ? name.Substring(0, name.LastIndexOf('/')) : "";
        }

        /// <summary>
        /// Tries DatasetDef first and then KpkFile, and parses whichever bytes were read last. When
        /// both exist, KpkFile wins and its JSON is deserialized as KpkFileDefinitions; otherwise
        /// the DatasetDef JSON is wrapped as a one-item list.
        /// </summary>
        private async Task<KpkFileDefinitions> ExtractKpkFileDefs(ZipArchive zipArchive)
        {
            var kpkFileDefs = new KpkFileDefinitions();

            var kpkFileDefFound = false;
            byte[] decompressedData = null;
            var origDatasetDefEntry = zipArchive.GetEntry(DATASET_DEFINITION_KEY);
            if (origDatasetDefEntry != null)
            {
                using (var entryStream = origDatasetDefEntry.Open())
                using (var ms = new MemoryStream())
                {
                    using (var zs = new GZipStream(entryStream, CompressionMode.Decompress))
                    {
                        await zs.CopyToAsync(ms);
                    }
                    decompressedData = ms.ToArray();
                }
            }

            // When present, this overwrites decompressedData from DatasetDef, which is why KpkFile
            // takes priority.
            var kpkFileDefEntry = zipArchive.GetEntry(KPKFILE_KEY);
            if (kpkFileDefEntry != null)
            {
                kpkFileDefFound = true;
                using (var entryStream = kpkFileDefEntry.Open())
                using (var ms = new MemoryStream())
                {
                    using (var zs = new GZipStream(entryStream, CompressionMode.Decompress))
                    {
                        await zs.CopyToAsync(ms);
                    }
                    decompressedData = ms.ToArray();
                }
            }

            if (kpkFileDefFound)
            {
                kpkFileDefs = JsonSerializer.Deserialize<KpkFileDefinitions>(Encoding.UTF8.GetString(decompressedData));
            }
            else
            {
                // If neither entry exists, decompressedData is still null and Encoding.GetString
                // throws ArgumentNullException, which Load reports as an invalid KPK file.
                kpkFileDefs = new KpkFileDefinitions(new List<DatasetDefinitionWrapper> {
                    JsonSerializer.Deserialize<DatasetDefinitionWrapper>(Encoding.UTF8.GetString(decompressedData))
                });
            }
            return kpkFileDefs;
        }

        /// <summary>
        /// Decompresses each Data entry into the temp folder and returns the written paths in
        /// archive order, or an empty list if there are none.
        /// </summary>
        private async Task<List<string>> ExtractFeatureCollectionJsonFiles(ZipArchive zipArchive, IProgress<string> progressHandler)
        {
            if (string.IsNullOrEmpty(_tempFolder))
            {
                throw new ArgumentException("_tempFolder");
            }

            var featureCollectionJsonFiles = new List<string>();

            // This selects entries whose folder is exactly "Data", after turning '\' into '/'.
            // Deeper entries such as "Data/x/y" are ignored.
            var dataEntries = zipArchive.Entries.Where(currEntry => EntryFolder(currEntry.FullName) == DATA_FOLDER_KEY)
                                                  .Where(currEntry => !string.IsNullOrEmpty(currEntry.Name));
            if (dataEntries.Count() > 0)
            {
                progressHandler.Report("Extracting datasets");
                foreach (var featureCollectionEntry in dataEntries)
                {
                    // The ".json" restored here matches the extension that Save removed. An
                    // existing file at that path is deleted first, so two entries with the same
                    // name end with the last one's content.
                    var destFilePath = Path.Combine(_tempFolder, featureCollectionEntry.Name + ".json");
                    await FileHelper.Delete(destFilePath);
                    using (var sourceStream = featureCollectionEntry.Open())
                    using (var gzipStream = new GZipStream(sourceStream, CompressionMode.Decompress))
                    using (var destStream = File.Create(destFilePath, 4096, FileOptions.Asynchronous))
                    {
                        // The entry holds GZip data inside the zip entry, so it is decompressed
                        // here while being copied to the file.
                        await gzipStream.CopyToAsync(destStream);
                    }
                    featureCollectionJsonFiles.Add(destFilePath);
                }
            }

            return featureCollectionJsonFiles;
        }

        /// <summary>
        /// Each JSON entry is one attachment field. Its file name must contain an underscore. For
        /// example, "Photos/12_Pic.data" gives FeatureTypeId and DataSetId "12" and FieldName
        /// "Pic"; the field name is all after the first "_". A name without "_" throws at
        /// nameSplits[1].
        /// </summary>
        private async Task<List<AttachmentField>> ExtractAttachmentFields(ZipArchive zipArchive, IEnumerable<ZipArchiveEntry> jsonEntries, IProgress<Tuple<AttachmentField, int>> progressHandler)
        {
            // This guard means calling ExtractAttachments on an instance where Load has not run
            // fails before any file is written.
            if (string.IsNullOrEmpty(_tempFolder))
            {
                throw new ArgumentException("_tempFolder");
            }

            var attachmentFields = new List<AttachmentField>();
            foreach (var jsonEntry in jsonEntries)
            {
                var attachmentField = new AttachmentField();
                var attachmentNumber = 0;

                // first save the json file into the folder
                var fileWithoutExt = Path.GetFileNameWithoutExtension(jsonEntry.Name);
                // With a count of 2, the split stops at the first underscore. So "12_Pic_A" gives
                // "12" and "Pic_A".
                var nameSplits = fileWithoutExt.Split('_', 2);

                attachmentField.FeatureTypeId = nameSplits[0];
                // This DataSetId is only a placeholder equal to the feature type id;
                // UpdateAttachmentDatasetIds later replaces it when a matching layer has a FormId.
                attachmentField.DataSetId = nameSplits[0];
                attachmentField.FieldName = nameSplits[1];

                // For "Photos/12_Pic.data" the JSON goes to "<temp>/12_Pic.json"; the same name
                // under another attachment kind would overwrite it.
                var jsonDestFilePath = Path.Combine(_tempFolder, fileWithoutExt + ".json");
                await FileHelper.Delete(jsonDestFilePath);
                using (var jsonEntryStream = jsonEntry.Open())
                using (var zs = new GZipStream(jsonEntryStream, CompressionMode.Decompress))
                using (var jsonFileStream = File.Create(jsonDestFilePath, 4096, FileOptions.Asynchronous))
                {
                    await zs.CopyToAsync(jsonFileStream);
                    attachmentField.JsonFile = jsonDestFilePath;
                }

                // save the rest of the attachments using the path [temp folder/attachmentFolder]
                var attachmentFolderExtractPath = Path.Combine(_tempFolder, fileWithoutExt);
                // The field's folder is deleted and recreated, so it holds only this package's
                // files and not leftovers from an earlier import.
                await Task.Run(() =>
                {
                    if (Directory.Exists(attachmentFolderExtractPath))
                    {
                        Directory.Delete(attachmentFolderExtractPath, recursive: true);
                    }
                    Directory.CreateDirectory(attachmentFolderExtractPath);
                });
                attachmentField.AttachmentFolder = attachmentFolderExtractPath;


                // Attachment files are the entries in "<json entry folder>/<name without
                // extension>". For example, "Photos/12_Pic.data" collects "Photos/12_Pic/a.png"
                // but not "Photos/12_Pic/sub/b.png".
                var attachmentEntries = zipArchive.Entries.Where(currEntry => EntryFolder(currEntry.FullName) == EntryFolder(jsonEntry.FullName) + "/" + fileWithoutExt)
                                                            .Where(currEntry => !string.IsNullOrEmpty(currEntry.Name));
                // This count is set before the loop so progress callbacks can see the total. It is
                // set again after the loop to the number of files actually written.
                attachmentField.AttachmentCount = attachmentEntries.Count();

                foreach (var attachmentEntry in attachmentEntries)
                {
                    // Each report is sent before that file is copied and uses a 1-based index. So
                    // three attachments report 1, 2 and 3, and an empty folder reports nothing.
                    progressHandler.Report(new Tuple<AttachmentField, int>(attachmentField, attachmentNumber + 1));
                    // Files go out under their entry Name with no GZip step, because
                    // SaveAttachmentFolder stored them as plain zip entries.
                    var attachmentDestFilePath = Path.Combine(attachmentFolderExtractPath, attachmentEntry.Name);
                    using (var attachmentEntryStream = attachmentEntry.Open())
                    using (var attachmentFileStream = File.Create(attachmentDestFilePath, 4096, FileOptions.Asynchronous))
                    {
                        await attachmentEntryStream.CopyToAsync(attachmentFileStream);
                    }
                    attachmentNumber += 1;
                }
                attachmentField.AttachmentCount = attachmentNumber;
                attachmentFields.Add(attachmentField);
            }
            return attachmentFields;
        }

        /// <summary>
        /// This sets DataSetId to the layer's FormId for each field whose FeatureTypeId equals a
        /// layer's FeatureTypeId. For example, a field with id "12" and a layer with FeatureTypeId
        /// "12" and FormId "F7" ends with DataSetId "F7". Layers with an empty FormId are ignored,
        /// and when several layers match, the last one visited wins.
        /// </summary>
        private static void UpdateAttachmentDatasetIds(KpkFileDefinitions kpkFileDefs, List<AttachmentField> attachmentFields)
        {
            // update the attachment fields dataset id using the data from the dataset definitions
            if (kpkFileDefs != null && 
                    kpkFileDefs.ProjectDefinitions != null && 
                    kpkFileDefs.ProjectDefinitions.Count() > 0 &&
                    attachmentFields != null &&
                    attachmentFields.Count > 0)
            {
                kpkFileDefs.ProjectDefinitions.ToList().ForEach(project => {
                    project.Project.Map.Layers.ForEach(layer =>
                    {
                        attachmentFields.ForEach(field => {
                            // The guard covers only FormId. A layer whose FeatureTypeId is null
                            // throws NullReferenceException here, and ExtractAttachments reports
                            // it as an invalid KPK file.
                            if (!string.IsNullOrEmpty(layer.LayerSource.FormId) && layer.LayerSource.FeatureTypeId.Equals(field.FeatureTypeId))
                            {
                                field.DataSetId = layer.LayerSource.FormId;
                            }
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Writes each photo JSON file as a .data entry, then each photo folder's files, deleting
        /// every source as it goes. A null list is skipped.
        /// </summary>
        private static async Task SavePhotos(KpkFileExportSettings settings, ZipArchive zipArchive)
        {
            // copy the json files to the zip archive
            if (settings.PhotoJsonFiles != null)
            {
                foreach (var photoFile in settings.PhotoJsonFiles)
                {
                    await SaveAttachmentJson(zipArchive, PHOTO_FOLDER_KEY, photoFile);
                }
            }

            // copy the attachment folders to the zip archive
            if (settings.PhotoFolders != null)
            {
                foreach (var dir in settings.PhotoFolders)
                {
                    await SaveAttachmentFolder(zipArchive, PHOTO_FOLDER_KEY, dir);
                }
            }
        }

        /// <summary>
        /// Works the same way as SavePhotos, but for documents under the Documents folder key.
        /// </summary>
        private static async Task SaveDocuments(KpkFileExportSettings settings, ZipArchive zipArchive)
        {
            // copy the json files to the zip archive
            if (settings.DocumentJsonFiles != null)
            {
                foreach (var documentFile in settings.DocumentJsonFiles)
                {
                    await SaveAttachmentJson(zipArchive, DOCUMENT_FOLDER_KEY, documentFile);
                }
            }

            // copy the attachment folders to the zip archive
            if (settings.DocumentFolders != null)
            {
                foreach (var dir in settings.DocumentFolders)
                {
                    await SaveAttachmentFolder(zipArchive, DOCUMENT_FOLDER_KEY, dir);
                }
            }
        }

        /// <summary>
        /// Works the same way as SavePhotos, but for signatures under the Signatures folder key.
        /// </summary>
        private static async Task SaveSignatures(KpkFileExportSettings settings, ZipArchive zipArchive)
        {
            // copy the json files to the zip archive
            if (settings.SignaturesJsonFiles != null)
            {
                foreach (var signatureFile in settings.SignaturesJsonFiles)
                {
                    await SaveAttachmentJson(zipArchive, SIGNATURE_FOLDER_KEY, signatureFile);
                }
            }

            // copy the attachment folders to the zip archive
            if (settings.SignaturesFolders != null)
            {
                foreach (var dir in settings.SignaturesFolders)
                {
                    await SaveAttachmentFolder(zipArchive, SIGNATURE_FOLDER_KEY, dir);
                }
            }
        }

        /// <summary>
        /// Copies the files at the top level of folderPath into the archive and then deletes the
        /// folder recursively, including any subfolders, which are never archived.
        /// </summary>
        private static async Task SaveAttachmentFolder(ZipArchive zipArchive, string folderKey, string folderPath)
        {
            var files = Directory.GetFiles(folderPath);
            foreach (var file in files)
            {
                // For folderPath "/tmp/x/12_Pic" and file "a.png" this gives
                // "Photos/12_Pic/a.png". That matches the folder ExtractAttachmentFields derives
                // from the entry "Photos/12_Pic.data".
                var entryPath = Path.Combine(folderKey, Path.GetFileNameWithoutExtension(folderPath), Path.GetFileName(file));
                // CreateEntryFromFile uses the archive's default compression and no GZip wrapper,
                // so the loader copies these entries out without decompressing them.
                zipArchive.CreateEntryFromFile(file, entryPath);
                await FileHelper.Delete(file);
            }
            // The delete runs in Task.Run so the blocking recursive delete stays off the calling
            // thread. The existence check allows for the folder having already been removed.
            await Task.Run(() => {
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
            });
        }

        /// <summary>
        /// Stores one attachment field's JSON, GZip-compressed, under
        /// "&lt;folderKey&gt;/&lt;name&gt;.data" and then deletes the source file.
        /// </summary>
        private static async Task SaveAttachmentJson(ZipArchive zipArchive, string folderKey, string jsonFilePath)
        {
            // For "/tmp/x/12_Pic.json" under Photos this gives "Photos/12_Pic.data"; the name must
            // contain an underscore for ExtractAttachmentFields to parse it back.
            var attachmentKeyName = Path.Combine(folderKey, Path.GetFileNameWithoutExtension(jsonFilePath)) + ".data";
            var jsonEntry = zipArchive.CreateEntry(attachmentKeyName, CompressionLevel.NoCompression);
            using (var jsonEntryStream = jsonEntry.Open())
            using (var jsonFileStream = new FileStream(jsonFilePath, FileMode.Open, FileAccess.Read))
            using (var jsonZipStream = new GZipStream(jsonEntryStream, CompressionMode.Compress, false))
            {
                await jsonFileStream.CopyToAsync(jsonZipStream);
            }
            // The source is deleted only after the using block has closed the GZip and entry
            // streams, so the data is already fully written into the archive.
            await FileHelper.Delete(jsonFilePath);
        }
    }
}
