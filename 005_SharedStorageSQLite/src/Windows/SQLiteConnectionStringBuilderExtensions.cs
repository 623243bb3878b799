/*
 * Reads the password from the CPassword connection-string key, returning null when that key is
 * absent.
 */
using System.Data.SQLite;

namespace Shared.Storage.SQLite.Windows
{
	public static class SQLiteConnectionStringBuilderExtensions
	{
		public static string GetPassword(this SQLiteConnectionStringBuilder sb)
		{
			sb.TryGetValue("CPassword", out var passwordObj);
			return (string)passwordObj;
		}
	}
}
