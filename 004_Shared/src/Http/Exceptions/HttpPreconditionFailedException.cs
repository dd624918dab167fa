namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 412: on-boarding is required or failed; Body holds the JSON error contract.
    /// </summary>
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body = null) : base(HttpStatusCode.PreconditionFailed, message, body)
        {
        }
    }
}
