/*
 * Process outcome that adds an error object to the base message and success flag.
 */
namespace lorledex.entities.Base
{
    public class ProcessResult : ResultBase
    {
        public LorledexError Error { get; set; }
    }
}
