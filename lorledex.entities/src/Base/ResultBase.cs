/*
 * Message and success flag shared by results; ResultBase is the plain IResult implementation.
 */
namespace lorledex.entities.Base
{
    public interface IResult
    {
        string Message { get; set; }
        bool Success { get; set; }
    }

    public class ResultBase : IResult
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
