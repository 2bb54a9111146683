/*
 * Delete outcome; it adds nothing to the base message and success flag.
 */
namespace lorledex.entities.Base
{
    public class DeleteResult : ResultBase
    {
    }
}
