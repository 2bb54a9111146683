using Microsoft.Win32;
using System.IO;

namespace lorledex.api.Helpers
{
    public static class ContentTypeHelper
    {
        /// <summary>
        /// Gets the content type registered for the extension of the given file name.
        /// </summary>
        public static string GetContentType(string fileName)
        {
            // Get the content extension which might also include periods ('.')
            string ext = Path.GetExtension(fileName);
            if (string.IsNullOrWhiteSpace(ext))
                return null;

            // The extension keeps its leading dot (for example ".pdf"), which is also the key name
            // under HKEY_CLASSES_ROOT. This uses the Windows registry. Returns null when there is
            // no extension, no key or no value.
            using RegistryKey contentTypeKey = Registry.ClassesRoot.OpenSubKey(ext);
            if (contentTypeKey == null)
                return null;

            string contentType = contentTypeKey.GetValue("Content Type") as string;
            if (!string.IsNullOrWhiteSpace(contentType))
                return contentType;

            return null;
        }
    }
}
