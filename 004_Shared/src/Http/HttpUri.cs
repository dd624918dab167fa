using System;

namespace Shared.Http
{
    /// <summary>
    /// The target of a request, a path with an optional query, e.g. "/api/providers?name=x".
    /// </summary>
    public class HttpUri
    {
        /// <summary>
        /// The target as given; this is what goes on the request line.
        /// </summary>
        public string Uri { get; }

        /// <summary>
        /// The target up to the first '?' or '#'.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// The part after the first '?' (without it, and without any '#' fragment); empty when
        /// there is none.
        /// </summary>
        public string Query { get; }

        /// <summary>
        /// Path with its percent-escapes decoded.
        /// </summary>
        public string AbsolutePath => System.Uri.UnescapeDataString(Path);

        /// <summary>
        /// A target that does not start with '/' gets one; CR and LF are refused, because they
        /// would break the request line.
        /// </summary>
        public HttpUri(string uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            if (uri.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new ArgumentException($"Invalid request target '{uri}'.", nameof(uri));
            }

            Uri = uri.StartsWith("/") ? uri : "/" + uri;

            var fragment = Uri.IndexOf('#');
            var withoutFragment = fragment >= 0 ? Uri.Substring(0, fragment) : Uri;
            var query = withoutFragment.IndexOf('?');
            Path = query >= 0 ? withoutFragment.Substring(0, query) : withoutFragment;
            Query = query >= 0 ? withoutFragment.Substring(query + 1) : string.Empty;
        }

        public override string ToString()
        {
            return Uri;
        }
    }
}
