/*
 * Import actions whose Description holds a lowercase code rather than display text; Update is
 * coded "update_nominated".
 */
using System.ComponentModel;

namespace lorledex.entities.Enums
{
    public enum ImportAction
    {
        [Description("new")]
        New,

        [Description("replace")]
        Replace,

        [Description("append")]
        Append,

        [Description("append_update")]
        AppendAndUpdate,

        [Description("update_matching")]
        UpdateMatchingFields,

        [Description("update_nominated")]
        Update
    }
}
