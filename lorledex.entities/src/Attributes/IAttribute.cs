/*
 * Common shape for attributes that carry a single value, read through Value.
 */
namespace lorledex.entities.Attributes
{
    public interface IAttribute<T>
    {
         T Value { get; }
    }
}
