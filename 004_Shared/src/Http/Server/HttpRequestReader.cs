using System;

namespace Shared.Http.Server
{
    /// <summary>
    /// Reading of HTTP requests.
    /// </summary>
    public class HttpRequestReader
    {
        /// <summary>
        /// Maps a method name ("GET", "post", ...) to HttpMethod; an unknown name throws
        /// FormatException.
        /// </summary>
        public static HttpMethod MethodFromString(string method)
        {
            switch (method?.ToUpperInvariant())
            {
                case "GET":
                    return HttpMethod.Get;
                case "POST":
                    return HttpMethod.Post;
                case "DELETE":
                    return HttpMethod.Delete;
                default:
                    throw new FormatException($"Unsupported HTTP method '{method}'.");
            }
        }
    }
}
