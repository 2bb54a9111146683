/*
 * Common shape for catalogue items; id, creator and modifier are read-only through it.
 */
using lorledex.entities.Base;

namespace lorledex.entities.Interfaces
{
    public interface ICatalogueItem
    {
        string Id { get; }
        string Alias { get; set; }
        string Description { get; set; }
        string CreatedBy { get; }
        string ModifiedBy { get; }
    }
}
