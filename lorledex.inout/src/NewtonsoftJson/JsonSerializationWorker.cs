using lorledex.inout.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace lorledex.inout.NewtonsoftJson
{
    public class JsonSerializationWorker:JsonConverterContainer, IJsonSerializationWorker
    {
        public string SerializeList<T>(IEnumerable<T> toBeSerialized)
        {
            // We do not expect any dynamic converter creation, so we can simply inherit from that class if needed
            var settings = new JsonSerializerSettings();
            // Null members are left out, and names are camel-cased.
            settings.Formatting = Formatting.Indented;
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            // Dates in lists are written as UTC; Serialize does not set this, so single objects
            // keep their original time zone.
            settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            // Converters come from the element type T, not from the list type.
            settings.Converters = this.GetConverters<T>();

            return JsonConvert.SerializeObject(toBeSerialized, settings);
        }

        public string Serialize<T>(T toBeSerialized)
        {
            // We do not expect any dynamic converter creation, so we can simply inherit from that class if needed
            var settings = new JsonSerializerSettings();
            settings.Formatting = Formatting.Indented;
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            settings.Converters = this.GetConverters<T>();

            return JsonConvert.SerializeObject(toBeSerialized, settings);
        }
    }
}
