using lorledex.inout.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace lorledex.inout.NewtonsoftJson
{
    public class JsonDeserializationWorker: JsonConverterContainer, IJsonDeserializationWorker
    {
        public IEnumerable<T> Deserialize<T>(string json)
        {
            // We do not expect any dynamic converter creation, so we can simply inherit from that class if needed
            var settings = new JsonSerializerSettings();
            // Only converters registered for T itself are used; those registered for the element
            // type of a list are not.
            settings.Converters = this.GetConverters<T>();
            settings.MaxDepth = 10000;
            // The JSON must be an array, since it is read as a sequence of T.
            return JsonConvert.DeserializeObject<IEnumerable<T>>(json, settings);
        }

        public T DeserializeSingle<T>(string json)
        {
            // We do not expect any dynamic converter creation, so we can simply inherit from that class if needed
            var settings = new JsonSerializerSettings();
            settings.Converters = this.GetConverters<T>();
            settings.MaxDepth = 10000;
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        public T DeserializeStream<T>(JsonTextReader reader)
        {
            reader.MaxDepth = 10000;

            // A plain serializer is used here, so registered converters do not apply to streamed
            // reads.
            var serializer = new JsonSerializer();
            return serializer.Deserialize<T>(reader);
        }
    }
}
