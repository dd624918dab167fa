/*
 * Pairs an error kind of type TErrorEnum with a message; both are set once, in the constructor.
 */
namespace Shared.Service
{
    public class ServiceError<TErrorEnum> where TErrorEnum : new()
    {
        public TErrorEnum ErrorType { get; }
        public string ErrorMessage { get; }

        public ServiceError(TErrorEnum errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }
    }
}
