/*
 * Declares Newtonsoft.Json-based deserialization with per-type converter registration, reading
 * from strings (one object or a sequence) or from a streaming JsonTextReader.
 */
using Newtonsoft.Json;

namespace lorledex.inout.Interfaces
{
    public interface IJsonDeserializationWorker
    {
        void RegisterConverter<T>(JsonConverter converter);
        void UnRegisterConverter<T>(JsonConverter converter);
        T DeserializeSingle<T>(string json);
        IEnumerable<T> Deserialize<T>(string json);
        T DeserializeStream<T>(JsonTextReader reader);
    }
}
