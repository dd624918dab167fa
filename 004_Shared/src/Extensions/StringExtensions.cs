using System.Collections.Generic;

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
    }
}
