/*
 * Abstract base for read-only Json.NET converters that choose the instance to build from the whole
 * JSON object. ReadJson buffers the object into a JObject and asks the subclass to create an
 * instance from it. The serializer then fills that instance's members from the same data.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lorledex.inout.NewtonsoftJson
{
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jsonObject);
        protected abstract void InitSerializer(JsonSerializer serializer);
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }
        /// <summary>
        /// Because CanWrite is false, Json.NET serializes these types with its default handling and
        /// never calls WriteJson.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load whole thing into object, load into the object
            reader.MaxDepth = 10000;
            InitSerializer(serializer);
            JObject jObject = JObject.Load(reader);
            T target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("This converter only supports reading");
        }
    }
}
