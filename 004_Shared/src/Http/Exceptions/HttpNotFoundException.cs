namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 404: no such resource (for example not a controller, or no next CA).
    /// </summary>
    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body = null) : base(HttpStatusCode.NotFound, message, body)
        {
        }
    }
}
