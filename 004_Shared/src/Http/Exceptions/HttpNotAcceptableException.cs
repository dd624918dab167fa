namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 406: the requested API version is not served.
    /// </summary>
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body = null) : base(HttpStatusCode.NotAcceptable, message, body)
        {
        }
    }
}
