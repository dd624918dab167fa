using Shared.Http.Header;

namespace Shared.Http.Server
{
    /// <summary>
    /// A request as a server received it; Body is the UTF-8 text of the body ("" when none).
    /// </summary>
    public class HttpRequest
    {
        public HttpMethod Method { get; set; }
        public HttpUri Uri { get; set; }
        public HttpHeaderDictionary Headers { get; set; } = new HttpHeaderDictionary();
        public string Body { get; set; } = "";
    }
}
