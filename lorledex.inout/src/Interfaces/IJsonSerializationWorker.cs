/*
 * Declares turning one value, or a sequence of values, into a JSON string.
 */
namespace lorledex.inout.Interfaces
{
    public interface IJsonSerializationWorker
    {
        string Serialize<T>(T toBeSerialized);
        string SerializeList<T>(IEnumerable<T> toBeSerialized);
    }
}
