using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lorledex.inout.NewtonsoftJson
{
    /// <summary>
    /// Base class for json deserialization and serialization workers
    /// </summary>
    public class JsonConverterContainer
    {
        /// <summary>
        /// One list per type; the same converter can be registered twice and then runs twice.
        /// </summary>
        protected Dictionary<Type, List<JsonConverter>> converters = new Dictionary<Type, List<JsonConverter>>();

        /// <summary>
        /// Register a converter for a type
        /// </summary>
        /// <typeparam name="T">The type that has to be converted using this converter</typeparam>
        /// <param name="converter">The converter itself</param>
        public void RegisterConverter<T>(JsonConverter converter)
        {
        Type type = typeof(T);

            if (!converters.ContainsKey(type))
            {
                converters.Add(type, new List<JsonConverter>());
            }

            // Converters are kept in registration order, which sets their order in the serializer
            // settings.
            converters[type].Add(converter);
        }

        /// <summary>
        /// Unregister a converter for a type, this will have no effect if not exists
        /// </summary>
        /// <typeparam name="T">The type that had to be converted using this converter</typeparam>
        /// <param name="converter">The converter itself</param>
        public void UnRegisterConverter<T>(JsonConverter converter)
        {
            Type type = typeof(T);

            if (converters.ContainsKey(type))
            {
                // List.Remove removes only the first match, so a converter registered twice stays
                // registered once.
                converters[type].Remove(converter);
            }
        }

        /// <summary>
        /// Get the converters for a specific type, returns empty list if not exists
        /// </summary>
        /// <typeparam name="T">The type that had to be converted using the converter</typeparam>
        /// <returns></returns>
        public JsonConverter[] GetConverters<T>()
        {
            Type type = typeof(T);

            if (converters.ContainsKey(type))
            {
                return converters[type].ToArray();
            }

            // An empty array lets callers assign it to the settings without a null check.
            return new JsonConverter[] { };
        }

    }
}
