using System;

namespace lorledex.entities.Attributes
{
    /// <summary>
    /// For enums a description field is rarely used.
    /// This attributes can be applied to enums for use as a data type.
    /// </summary>
    public sealed class DataTypeAttribute : Attribute, IAttribute<String>
    {
        /// <summary>
        /// Holds the code text that an enum member maps to, such as "datetime".
        /// </summary>
        private readonly String value;

        public DataTypeAttribute(String value)
        {
            this.value = value;
        }

        public string Value => value;
    }
}
