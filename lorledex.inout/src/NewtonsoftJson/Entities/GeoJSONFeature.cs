/*
 * Wraps a GeoJSON feature held as a Newtonsoft JObject and edits its 'properties' object, keeping
 * a list of property names in step with it. Copies are deep clones marked as not attached to a
 * reader, so changing a copy leaves the original JSON untouched.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace lorledex.inout.NewtonsoftJson.Entities
{
    public class GeoJSONFeature
    {
        private Newtonsoft.Json.Linq.JObject currentFeature;
        /// <summary>
        /// propertyNames mirrors the keys of 'properties' only while edits go through AddProperty,
        /// RemoveProperty and SetProperty.
        /// </summary>
        private List<string> propertyNames = new List<string>();

        /// <summary>
        /// The constructor sets this to true, and copy and copyGeometry then set it to false
        /// through their object initializers.
        /// </summary>
        internal bool attachedToReader;

        public bool WriteBBOXsIfMissing
        {
            get;
            set;
        }

        /// <summary>
        /// With clearProperties, every entry in 'properties' is removed before the names are
        /// collected, so the name list starts empty.
        /// </summary>
        internal GeoJSONFeature(Newtonsoft.Json.Linq.JObject value, bool clearProperties)
        {
            currentFeature = value;
            propertyNames.Clear();
            if (currentFeature != null)
            {
                if (clearProperties == true)
                {
                    (currentFeature.GetValue("properties") as Newtonsoft.Json.Linq.JObject).RemoveAll();
                }
                var props = (currentFeature.GetValue("properties") as Newtonsoft.Json.Linq.JObject).Properties();
                foreach (JProperty prop in props)
                {
                    propertyNames.Add(prop.Name);
                }
            }
            attachedToReader = true;
        }

        public GeoJSONFeature copy()
        {
            return new GeoJSONFeature(currentFeature.DeepClone() as Newtonsoft.Json.Linq.JObject, false)
            {
                attachedToReader = false
            };
        }
        /// <summary>
        /// The clone keeps its geometry and other top-level members but drops all of its
        /// properties.
        /// </summary>
        public GeoJSONFeature copyGeometry()
        {
            return new GeoJSONFeature(currentFeature.DeepClone() as Newtonsoft.Json.Linq.JObject, true)
            {
                attachedToReader = false
            };
        }
        internal object GetRawFeature()
        {
            return currentFeature;
        }

        public string[] PropertyNames
        {
            get
            {
                // A new array is returned each time, so callers cannot change the internal list.
                return propertyNames.ToArray();
            }
        }

        /// <summary>
        /// Returns null for an absent property and an object[] of element values for an array, e.g.
        /// ['a','b'] gives {'a','b'}. Any other property returns its raw JValue value, such as a
        /// string or a long.
        /// </summary>
        public object GetProperty(string propertyName)
        {
            var item = (currentFeature.GetValue("properties") as Newtonsoft.Json.Linq.JObject).GetValue(propertyName);
            if (item == null)
            {
                return null;
            }
            if (item is JArray)
            {
                return (item as JArray).Select(t =>
                {
                    return (t as JValue).Value;
                }).ToArray();
            }

            return (item as JValue).Value;
        }
        /// <summary>
        /// Removing first means an existing name is replaced instead of making JObject.Add fail.
        /// The property then moves to the end of the name list.
        /// </summary>
        public void SetProperty(string propertyName, object value)
        {
            RemoveProperty(propertyName);
            AddProperty(propertyName, value);
        }
        public void AddProperty(string propertyName, object value)
        {
            (currentFeature.GetValue("properties") as Newtonsoft.Json.Linq.JObject).Add(new Newtonsoft.Json.Linq.JProperty(propertyName, value));
            propertyNames.Add(propertyName);
        }
        public void RemoveProperty(string propertyName)
        {
            (currentFeature.GetValue("properties") as Newtonsoft.Json.Linq.JObject).Remove(propertyName);
            propertyNames.Remove(propertyName);
        }
    }
}
