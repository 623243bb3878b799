using System;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class StringHelper
    {
        /// <summary>
        /// The text before and after the first separator; without one, the whole text and null.
        /// </summary>
        public static Tuple<string, string> SplitFirst(this string text, string separator)
        {
            return Split(text, separator, text.IndexOf(separator, StringComparison.Ordinal));
        }

        /// <summary>
        /// The text before and after the last separator; without one, the whole text and null.
        /// </summary>
        public static Tuple<string, string> SplitLast(this string text, string separator)
        {
            return Split(text, separator, text.LastIndexOf(separator, StringComparison.Ordinal));
        }

        private static Tuple<string, string> Split(string text, string separator, int index)
        {
            return index < 0
                ? Tuple.Create(text, (string)null)
                : Tuple.Create(text.Substring(0, index), text.Substring(index + separator.Length));
        }
    }
}
