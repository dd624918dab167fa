using System;

namespace Shared.Http
{
    /// <summary>
    /// A media type with its parameters, e.g. "application/json; charset=utf-8", sent as given.
    /// </summary>
    public class HttpMimeType
    {
        private readonly string _mimeType;

        public HttpMimeType(string mimeType)
        {
            _mimeType = mimeType ?? throw new ArgumentNullException(nameof(mimeType));
        }

        public override string ToString()
        {
            return _mimeType;
        }
    }
}
