namespace Shared.Http
{
    /// <summary>
    /// A 2xx response read by HttpConnection. Body is the decoded UTF-8 body, empty (never null)
    /// when there is none.
    /// </summary>
    public class HttpConnectionResponse
    {
        public string Body { get; }

        public HttpConnectionResponse(string body)
        {
            Body = body ?? string.Empty;
        }
    }
}
