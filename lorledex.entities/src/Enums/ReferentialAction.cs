/*
 * Referential actions applied to related records when a record changes or is removed.
 */
namespace lorledex.entities.Enums
{
    public enum ReferentialAction
    {
        CascadeUpdate,
        CascadeDelete,
        Restrict,
        NoAction,
        SetDefault
    }
}
