/*
 * A form model that groups a list of property sets onto the shared model fields.
 */
using System.Collections.Generic;

namespace lorledex.entities.Base
{
    public class DataTypeForm : ModelBase
    {
        public List<PropertySet> PropertySet { get; set; }
    }
}
