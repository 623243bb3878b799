using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;

namespace Shared.Storage.SQLite.Windows
{
	public static class SQLiteConnectionExtensions
	{
		public static async Task<SQLiteConnection> OpenAsync(this SQLiteConnection connection, bool checkPassword, CancellationToken cancellationToken)
		{
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			var password = new SQLiteConnectionStringBuilder(connection.ConnectionString).GetPassword();
			// No key is applied when the password is null or empty, so the file is opened as
			// unencrypted.
			if (!string.IsNullOrEmpty(password))
			{
				var quotedPassword = await connection.QuoteAsync(password, cancellationToken).ConfigureAwait(false);
				await connection.ExecuteNonQueryAsync($"PRAGMA key = {quotedPassword}", null, cancellationToken)
					.ConfigureAwait(false);
			}

			// The dummy query reads sqlite_master, so a wrong key makes the open fail here and not
			// on later use.
			if (checkPassword)
				await connection.ExecuteDummyQueryAsync(cancellationToken).ConfigureAwait(false);

			return connection;
		}

		public static Task ExecuteDummyQueryAsync(this SQLiteConnection connection, CancellationToken cancellationToken)
		{
			// limit 0 returns no rows but still has to read the schema table.
			return connection.ExecuteNonQueryAsync("select 1 from sqlite_master limit 0", null, cancellationToken);
		}

		public static async Task<string> QuoteAsync(this SQLiteConnection connection, string value, CancellationToken cancellationToken)
		{
			// SQLite's quote() escapes embedded single quotes, so the result can be put into SQL
			// text directly.
			return (await connection.ExecuteScalarAsync(
				"select quote(@Value)",
				new System.Collections.Generic.KeyValuePair<string, object>[] { new System.Collections.Generic.KeyValuePair<string, object>("Value", value) },
				cancellationToken).ConfigureAwait(false)).AsString();
		}
	}
}
