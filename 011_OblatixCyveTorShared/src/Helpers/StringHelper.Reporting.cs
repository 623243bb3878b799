namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class StringHelper
    {
        /// <summary>
        /// The text without the given end; unchanged when it does not end so.
        /// </summary>
        public static string RemoveEnd(this string text, string end)
        {
            return text.EndsWith(end) ? text.Substring(0, text.Length - end.Length) : text;
        }
    }
}
