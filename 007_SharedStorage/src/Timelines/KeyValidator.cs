using System.Text.RegularExpressions;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Keys are one to fifty characters of lowercase ASCII letters, digits or hyphens; uppercase or
    /// spaces fail.
    /// </summary>
    public static class KeyValidator
    {
        /// <summary>
        /// Check whether <paramref name="key"/> is valid as defined in documentation.
        /// </summary>
        public static bool IsValid(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            // Length is checked before the regex, so overlong input never reaches matching.
            if (key.Length > 50)
                return false;

            return Regex.IsMatch(key, @"^[a-z0-9-]+\z");
        }
    }
}
