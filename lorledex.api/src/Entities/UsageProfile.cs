/*
 * Usage levels declared from map display only up to create, edit and delete; each Description
 * gives the readable label.
 */
using System.ComponentModel;

namespace lorledex.api.Entities
{
    public enum UsageProfile
    {
        [Description("Map display only - no form")]
        Visual,
        [Description("Read only")]
        ReadOnly,
        [Description("Edit form only")]
        EditFormOnly,
        [Description("Edit only")]
        EditOnly,
        [Description("Create and edit")]
        Interactive,
        [Description("Create, edit and delete")]
        Full
    }
}
