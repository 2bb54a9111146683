/*
 * Error detail carried by a ProcessResult, as a name plus a message.
 */
namespace lorledex.entities.Base
{
    public class LorledexError
    {
        public string Message { get; set; }
        public string Name { get; set; }
    }
}
