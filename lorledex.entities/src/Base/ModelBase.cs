/*
 * Alias, id and description shared by every model that derives from it.
 */
namespace lorledex.entities.Base
{
    public class ModelBase
    {
        public string Alias { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// True for an Id that is null, empty or "-1".
        /// </summary>
        public bool IsNull => Id == "-1" || Id == null || Id == string.Empty;
    }
}
