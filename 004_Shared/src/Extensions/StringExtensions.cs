using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Wraps one message in a list. Being an exact match for a string, it is chosen over
        /// LINQ's ToArray, which would split the text into characters.
        /// </summary>
        public static List<string> ToArray(this string message)
        {
            return new List<string> { message };
        }

        /// <summary>
        /// The wire form of a .NET name: "NotInitialized" becomes "not-initialized".
        /// </summary>
        public static string ToKebabCase(this string name)
        {
            return Regex.Replace(name, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
        }
    }
}
