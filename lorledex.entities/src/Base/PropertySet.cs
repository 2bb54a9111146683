/*
 * Links one property with visible, required and editable flags, each of which may be null.
 */
namespace lorledex.entities.Base
{
    public class PropertySet : ModelBase
    {
        public Property Property { get; set; }
        public bool? IsVisible { get; set; }
        public bool? Required { get; set; }
        public bool? Editable { get; set; }
    }

}
