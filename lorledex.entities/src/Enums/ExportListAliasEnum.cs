/*
 * Ways list values are exported. Only Unique, Display and Both carry a ListValue code, so None and
 * ExportNone have no code to read.
 */
using lorledex.entities.Attributes;
using System.ComponentModel;

namespace lorledex.entities.Enums
{
    public enum ExportListAliasEnum
    {
        [ListValue("unique")]
        [Description("Export unique value only")]
        Unique,
        [ListValue("display")]
        [Description("Export display value only")]
        Display,
        [ListValue("both")]
        [Description("Export display value & unique value")]
        Both,
        [Description("No list option given")]
        None,
        [Description("Export no list value")]
        ExportNone
    }
}
