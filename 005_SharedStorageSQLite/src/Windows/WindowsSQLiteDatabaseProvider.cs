/*
 * Supplies the System.Data.SQLite pieces behind ISQLiteDatabaseProvider. It resolves the data
 * source to an absolute path, swaps that path in a connection string, creates empty database
 * files, builds and opens connections, and maps SQLite errors to SqlDatabaseExceptionType.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.Windows
{
	public class WindowsSQLiteDatabaseProvider : ISQLiteDatabaseProvider
	{
		static WindowsSQLiteDatabaseProvider()
		{
			// The static constructor registers, once, extra text for SQLiteException so that
			// logged errors show both its error code and its result code.
			ExceptionInfo
				.RegisterExceptionDetailsProvider<SQLiteException>(
					ex => $" (ErrorCode: {ex.ErrorCode}; ResultCode: {ex.ResultCode})");
		}

		public string GetDatabasePath(string connectionString)
		{
			var cs = new SQLiteConnectionStringBuilder(connectionString);
			return Paths.GetAbsolutePath(cs.DataSource);
		}

		public string GetConnectionStringWithNewPath(string connectionString, string newPath)
		{
			// Only DataSource is replaced; the password and all other settings are kept.
			var cs = new SQLiteConnectionStringBuilder(connectionString)
			{
				DataSource = Paths.GetAbsolutePath(newPath)
			};

			return cs.ConnectionString;
		}

		public void CreateDatabase(string databasePath)
		{
			SQLiteConnection.CreateFile(databasePath);
		}

		public DbConnection CreateConnection(string connectionString)
		{
			var cs = new SQLiteConnectionStringBuilder(connectionString);
			// An empty data source is left as it is and not passed to Paths.GetAbsolutePath.
			if (!string.IsNullOrEmpty(cs.DataSource))
			{
				cs.DataSource = Paths.GetAbsolutePath(cs.DataSource);
			}

			return new SQLiteConnection(cs.ConnectionString, true);
		}

		public async Task<DbConnection> OpenAsync(DbConnection connection, System.Threading.CancellationToken cancellationToken)
		{
			// Opens with the key applied but without the check query, so a wrong password does not
			// fail the open itself.
			return await ((SQLiteConnection)connection).OpenAsync(false, cancellationToken).ConfigureAwait(false);
		}

		public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
		{
			var sqliteEx = ex as SQLiteException;
			if (sqliteEx == null)
				return null;

			// Every constraint error maps to the constraint type, including NOT NULL and
			// foreign key failures.
			if (sqliteEx.ErrorCode == (int)SQLiteErrorCode.Constraint)
				return SqlDatabaseExceptionType.Constraint;

			if (sqliteEx.ErrorCode == (int)SQLiteErrorCode.ReadOnly)
				return SqlDatabaseExceptionType.ReadOnly;

			// Other SQLite error codes have no mapped type.
			return null;
		}
	}
}
