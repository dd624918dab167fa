using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Http.Header
{
    /// <summary>
    /// HTTP headers in the order added. A name may occur more than once (e.g. two Accept headers);
    /// names compare case-insensitively.
    /// </summary>
    public class HttpHeaderDictionary
    {
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public IEnumerable<KeyValuePair<string, string>> Headers => _headers;

        /// <summary>
        /// Reads the first value of the name (null when absent); setting replaces every value of
        /// the name.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return _headers.Where(header => IsName(header, name)).Select(header => header.Value).FirstOrDefault();
            }
            set
            {
                _headers.RemoveAll(header => IsName(header, name));
                Add(name, value);
            }
        }

        /// <summary>
        /// Adds one header. Names must be non-empty tokens and neither part may hold CR or LF, so
        /// a value cannot smuggle in another header.
        /// </summary>
        public void Add(string name, string value)
        {
            if (string.IsNullOrEmpty(name) || name.Any(c => c <= ' ' || c == ':' || c >= 127))
            {
                throw new ArgumentException($"Invalid header name '{name}'.", nameof(name));
            }

            if (value == null)
            {
                throw new ArgumentNullException(nameof(value), $"Header '{name}' has no value.");
            }

            if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            {
                throw new ArgumentException($"Header '{name}' holds a line break.", nameof(value));
            }

            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public bool Contains(string name)
        {
            return _headers.Any(header => IsName(header, name));
        }

        private static bool IsName(KeyValuePair<string, string> header, string name)
        {
            return string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
