namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 500: the server failed.
    /// </summary>
    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body = null) : base(HttpStatusCode.InternalServerError, message, body)
        {
        }
    }
}
