/*
 * Geometry link kinds, each tagged with a Description and a DataType string, draw or copy.
 */
using System.ComponentModel;
using lorledex.entities.Attributes;

namespace lorledex.api.Entities
{
    public enum LinkGeometryType
    {
        [Description("Draw geometry")]
        [DataType("draw")]
        Draw,
        [Description("Copy geometry")]
        [DataType("copy")]
        Copy
    }
}
