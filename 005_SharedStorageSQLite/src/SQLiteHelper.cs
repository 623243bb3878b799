/*
 * Builds SQLite connection strings from a file path and an optional password.
 */
using System.IO;

namespace Shared.Storage.SQLite
{
    public static class SQLiteHelper
    {
        /// <summary>
        /// The path is made absolute, and a null or empty password leaves out the CPassword part. A
        /// password's double quotes are doubled and the whole value is wrapped in double quotes.
        /// </summary>
        public static string CreateConnectionString(string databasePath, string password = "")
        {
            return $"Data Source={Path.GetFullPath(databasePath)}{(string.IsNullOrEmpty(password) ? "" : $";CPassword={EncodeForConnectionString(password)}")}; FailIfMissing=True";
        }

        public static string EncodeForConnectionString(string value)
        {
            return $"\"{value?.Replace("\"", "\"\"")}\"";
        }
    }
}
