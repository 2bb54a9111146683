using lorledex.entities.Base;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Outcome of an export step: a success carrying ReturnedValue, or a failure carrying Message.
    /// </summary>
    public class Result : ResultBase
    {
        public object ReturnedValue { get; set; }

        public Result(object returnedValue)
        {
            Success = true;
            ReturnedValue = returnedValue;
        }

        public Result(string errorMessage)
        {
            Success = false;
            Message = errorMessage;
        }
    }
}
