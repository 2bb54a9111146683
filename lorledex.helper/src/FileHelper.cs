/*
 * Builds and cleans file names and paths, and deletes files and folders. Import log paths are
 * built by sanitizing a name and adding the extension read from the file type's
 * FileExtensionAttribute through EnumHelper. Deletion clears a folder's contents and ignores each
 * failure. Single-file deletion first polls until the file can be opened exclusively.
 */
using lorledex.entities.Extensions;
using System.Text.RegularExpressions;
using System;
using lorledex.entities.Attributes;
using lorledex.entities.Enums;

namespace lorledex.helper
{
    public static class FileHelper
    {
        /// <summary>
        /// Example: "C:\maps\12 my-map.shp" becomes "12 my-map", then "12mymap", then "A12mymap",
        /// then Truncate(30), and finally gets ".tab" appended.
        /// </summary>
        public static string? SanitizeMapInfoFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;

            string filename = Path.GetFileNameWithoutExtension(fileName);
            filename = filename.Replace(" ", "");
            filename = filename.Replace("-", "");

            if (Regex.IsMatch(filename, @"^\d"))
                filename = "A" + filename;

            return filename.Truncate(30) + ".tab";
        }

        /// <summary>
        /// The import action log goes in logFolder, named logFileName when one is given, else
        /// "&lt;dataset&gt;_import_log", with the extension of the import's file type.
        /// </summary>
        public static string GetFullImportLogFilePath(ImportExportFileType fileType, string dataset, string logFolder, string logFileName)
        {
            var extension = EnumHelper.GetAttributeValue<FileExtensionAttribute, string>(fileType);
            // Example: with no logFileName and dataset "roads", the name is "roads_import_log".
            // Any folder or extension in a given logFileName is removed before sanitizing.
            var name = SanitizeFileName(Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(logFileName) ? dataset + "_import_log" : logFileName));
            return Path.Combine(logFolder ?? "", name + "." + extension);
        }

        public static string? SanitizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;

            // Regex.Escape makes the invalid characters literal inside the character class, so
            // each one is removed wherever it occurs.
            var invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

            var invalidRegex = new Regex(string.Format(@"[{0}]", Regex.Escape(invalid)));
            fileName = invalidRegex.Replace(fileName, "");

            return fileName;
        }


        public static async Task DeleteAllAsync(string folder)
        {
            await Task.Run(new Action(() => {
                DeleteAll(folder);
            }));
        }


        /// <summary>
        /// Deletes the folder's contents but keeps the folder. A file or subfolder that fails to
        /// delete is skipped, and the remaining items are still attempted. A folder that does not
        /// exist is left alone.
        /// </summary>
        public static void DeleteAll(string folder)
        {
            if (Directory.Exists(folder))
            {
                DirectoryInfo di = new DirectoryInfo(folder);

                foreach (FileInfo file in di.GetFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        //Trap the error, if any; 
                    }
                }

                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    try
                    {
                        dir.Delete(true);
                    }
                    catch (Exception)
                    {
                        //Trap the error, if any; 
                    }
                }
            }
        }


        /// <summary>
        /// Waits for the file to be released before deleting it. The FileLoadException from
        /// AwaitFile propagates to the caller.
        /// </summary>
        public static async Task Delete(string filePath)
        {
            await Task.Run(async () => {
                if (File.Exists(filePath))
                {
                    await AwaitFile(filePath);
                    File.Delete(filePath);
                }
            }); 
        }


        public static async Task AwaitFile(string fileName)
        {
            // Polls every 2 seconds and gives up after 15 delays, about 30 seconds.
            var attempts = 15;
            var secondsBetweenAttempts = 2;
            var delays = 0;

            while (IsFileClosed(fileName) == false)
            {
                await Task.Delay(secondsBetweenAttempts * 1000);
                delays++;
                if (delays >= attempts)
                    throw new FileLoadException(fileName + " is in use by another process");
            }
        }


        /// <summary>
        /// Treats the file as closed when it can be opened with FileShare.None. Any IOException,
        /// including a file that has since disappeared, counts as still open.
        /// </summary>
        private static bool IsFileClosed(string filename)
        {
            try
            {
                using (File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }

        }
    }
}
