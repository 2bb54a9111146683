/*
 * Model that adds an index, kept as a string, to the shared fields.
 */
using System;

namespace lorledex.entities.Base
{
    public class Property : ModelBase
    {
        public string Index { get; set; }
    }
}
