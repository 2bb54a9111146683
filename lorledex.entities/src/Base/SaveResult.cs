/*
 * Save outcome that adds the new record's id and a profile.
 */
namespace lorledex.entities.Base
{
    public class SaveResult : ResultBase
    {
        public string NewlyCreatedId { get; set; }
        public Profile Profile { get; set; }

    }
}
