/*
 * HasLookUp tests an id, and LookUp maps a value using that id.
 */
namespace lorledex.inout.Interfaces
{
    public interface IListLookUpWorker
    {
        bool HasLookUp(string id);
        object LookUp(string id, object value);
    }
}
