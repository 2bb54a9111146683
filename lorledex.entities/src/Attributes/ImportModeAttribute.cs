using lorledex.entities.Enums;
using System;

namespace lorledex.entities.Attributes
{
    /// <summary>
    /// For enums a description field is rarely used.
    /// This attribute can be applied to enums to contain an import mode.
    /// </summary>
    public sealed class ImportModeAttribute : Attribute, IAttribute<ImportMode>
    {
        /// <summary>
        /// Links an import flag to the import mode it stands for.
        /// </summary>
        private readonly ImportMode value;

        public ImportModeAttribute(ImportMode value)
        {
            this.value = value;
        }

        public ImportMode Value => value;
    }
}
