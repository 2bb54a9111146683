using System;
using System.Collections.Generic;

namespace lorledex.entities.Attributes
{
    /// <summary>
    /// For enums a description field is rarely used.
    /// This attribute can be applied to List Export enums to contain
    /// a string representation of a value.
    /// </summary>
    public sealed class ListValueAttribute : Attribute, IAttribute<String>
    {
        /// <summary>
        /// Holds the list export code, one of "unique", "display" or "both".
        /// </summary>
        private readonly String value;

        public ListValueAttribute(String value)
        {
            this.value = value;
        }

        public string Value => value;
    }
}
