using System;

namespace lorledex.entities.Attributes
{
    /// <summary>
    /// For enums a description field is rarely used.
    /// This attribute can be applied to enums to contain a file extension.
    /// </summary>
    public sealed class FileExtensionAttribute : Attribute, IAttribute<String>
    {
        /// <summary>
        /// Holds the extension without a leading dot, such as "csv".
        /// </summary>
        private readonly String value;

        public FileExtensionAttribute(String value)
        {
            this.value = value;
        }

        public string Value => value;
    }
}
