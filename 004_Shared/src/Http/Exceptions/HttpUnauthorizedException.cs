namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 401: the credentials or the claims token were not accepted.
    /// </summary>
    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body = null) : base(HttpStatusCode.Unauthorized, message, body)
        {
        }
    }
}
