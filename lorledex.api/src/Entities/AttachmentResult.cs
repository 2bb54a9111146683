using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lorledex.api.Entities
{
    public class AttachmentResult
    {
        /// <summary>
        /// Folder holding the error log files
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Names of the error log files
        /// </summary>
        public List<string> LogFilenames { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message
        {
            // Built on each read. When LogFolder is null, the paths are left out. Otherwise
            // LogFilenames must be non-null, or this getter throws.
            get
            {
                if (this.LogFolder == null)
                {
                    return $"An error occurred while exporting dataset attachments. {this.FailureCount} attachment(s) failed to download.";
                }

                var paths = new List<string>();
                foreach (var filename in this.LogFilenames)
                {
                    // For example, folder "C:\logs" and file "a.log" give "C:\logs\a.log". The
                    // paths are separated by blank lines.
                    paths.Add(Path.Combine(this.LogFolder, filename));
                }

                return $"An error occurred while exporting dataset attachments. {this.FailureCount} attachment(s) failed to download.\n\nCheck the following log file(s):\n\n{string.Join("\n\n", paths)}";
            }
        }

        /// <summary>
        /// HOw many failed when attempting to export
        /// </summary>
        public int FailureCount { get; set; }

        /// <summary>
        /// Result was successful
        /// </summary>
        public bool Success { get; set; }
    }
}
