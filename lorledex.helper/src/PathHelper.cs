/*
 * Provides per-process scratch and export folders under the system temp path. Each folder is named
 * by a GUID chosen once when the class is initialized. The init methods create the folder or empty
 * an existing one through FileHelper. InitExportFile builds a sanitized output path that ends with
 * the file type's extension.
 */
using lorledex.entities.Attributes;
using lorledex.entities.Enums;
using System;

namespace lorledex.helper
{
    public static class PathHelper
    {
        /// <summary>
        /// Static initializers run in textual order, so this root must be declared before the
        /// fields that combine it.
        /// </summary>
        private static readonly string _RootTemporaryFolder = Path.Combine(Path.GetTempPath(), "Lorledex");
        private static readonly string _RootExportFolder = Path.Combine(_RootTemporaryFolder, "Export");

        public static readonly string TemporaryFolder = Path.Combine(_RootTemporaryFolder, Guid.NewGuid().ToString());
        public static readonly string ExportFolder = Path.Combine(_RootExportFolder, Guid.NewGuid().ToString());

        public static async Task<string> InitExportFolderAsync()
        {
            return await Task.Run(async () => {

                string exportFolder = ExportFolder;

                // An existing folder is emptied rather than recreated, so the path stays the same
                // for the whole process.
                if (Directory.Exists(exportFolder))
                {
                    await FileHelper.DeleteAllAsync(exportFolder);
                }
                else
                {
                    Directory.CreateDirectory(exportFolder);
                }

                return exportFolder;
            });
        }


        public static async Task<string> InitTemporaryFolderAsync()
        {
            return await Task.Run(async () => {

                string tempFolder = TemporaryFolder;

                if (Directory.Exists(tempFolder))
                {
                    await FileHelper.DeleteAllAsync(tempFolder);
                }
                else
                {
                    Directory.CreateDirectory(tempFolder);
                }

                return tempFolder;
            });
            
        }

        public static void InitTemporaryFolder()
        {
            if (Directory.Exists(TemporaryFolder))
            {
                FileHelper.DeleteAll(TemporaryFolder);
            }
            else
            {
                Directory.CreateDirectory(TemporaryFolder);
            }

            
        }


       
        /// <summary>
        /// Example: "out/Report" with extension "csv" gives "out/Report.csv". "out/data.CSV" keeps
        /// its name because the check lowercases it.
        /// </summary>
        public static string InitExportFile(ImportExportFileType fileType, string inputFilename)
        {
            var extension = EnumHelper.GetAttributeValue<FileExtensionAttribute, string>(fileType);

            var folder = Path.GetDirectoryName(inputFilename);
            if (!string.IsNullOrEmpty(folder))
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }

            // Only the file-name part is sanitized. The folder part is used as given.
            var outputFilename = FileHelper.SanitizeFileName(Path.GetFileName(inputFilename));

            if (!outputFilename.ToLower().EndsWith("." + extension))
                outputFilename = outputFilename + "." + extension;

            return Path.Combine(folder, outputFilename);
        }
    }
}
