/*
 * Model that pairs the shared model fields with one data type form.
 */
namespace lorledex.entities.Base
{
    public class Profile : ModelBase
    {
        public DataTypeForm Form { get; set; }
    }
}
