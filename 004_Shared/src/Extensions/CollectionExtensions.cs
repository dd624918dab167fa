using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Formats the items as "[a, b]"; a null collection gives "[]".
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join(", ", items ?? Enumerable.Empty<T>()) + "]";
        }

        public static bool ContentEquals(this IEnumerable<string> list, IEnumerable<string> other)
        {
            return other != null && list.SequenceEqual(other);
        }

        /// <summary>
        /// Equal when both hold the same keys with equal values.
        /// </summary>
        public static bool ContentEquals(this Dictionary<string, object> dictionary, Dictionary<string, object> other)
        {
            return other != null && dictionary.Count == other.Count &&
                   dictionary.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }
    }
}
