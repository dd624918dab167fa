namespace Shared.Http
{
    /// <summary>
    /// An HTTP status code.
    /// </summary>
    public class HttpResponseCode
    {
        public int Code { get; }

        public HttpResponseCode(int code)
        {
            Code = code;
        }

        /// <summary>
        /// True for the client-error statuses 400-499: the request (its input) was refused.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int code)
        {
            return code >= 400 && code <= 499;
        }
    }
}
