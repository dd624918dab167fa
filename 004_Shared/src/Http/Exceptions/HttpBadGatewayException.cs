namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 502: a service behind the server failed.
    /// </summary>
    public class HttpBadGatewayException : HttpException
    {
        public HttpBadGatewayException(string message, string body = null) : base(HttpStatusCode.BadGateway, message, body)
        {
        }
    }
}
