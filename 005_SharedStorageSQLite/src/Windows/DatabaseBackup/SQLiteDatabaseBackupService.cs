/*
 * Copies the live document database into a new SQLite file, protected with the given password if
 * one is set, using SQLite's online backup API. The copy is written to tempPath first and moved to
 * backupPath only after the backup finishes. An existing backupPath is refused unless overwriteOld
 * is true, and it is replaced only once a complete copy exists.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.SQLite.DatabaseBackup;
using Shared.Storage.SQLite.DocumentDb;
using SQLiteConnection = System.Data.SQLite.SQLiteConnection;

namespace Shared.Storage.SQLite.Windows.DatabaseBackup
{
	public class SQLiteDatabaseBackupService : ISQLiteDatabaseBackupService
	{
		private readonly SQLiteDocumentDatabaseConnectionStringProvider _connectionStringProvider;

		public SQLiteDatabaseBackupService(SQLiteDocumentDatabaseConnectionStringProvider connectionStringProvider)
		{
			_connectionStringProvider = connectionStringProvider;
		}

		public async Task BackupAsync(string backupPath, string tempPath, bool overwriteOld, string password, CancellationToken cancellationToken)
		{
			if (File.Exists(backupPath))
			{
				if (!overwriteOld)
					throw new IOException($"The file '{backupPath}' already exists.");
			}

			SQLiteConnection.CreateFile(tempPath);
			using (var source = new SQLiteConnection(_connectionStringProvider.ConnectionString, true))
			using (var destination = new SQLiteConnection(SQLiteHelper.CreateConnectionString(tempPath, password),
				true))
			{
				await source.OpenAsync(false, cancellationToken).ConfigureAwait(false);
				await destination.OpenAsync(false, cancellationToken).ConfigureAwait(false);
				// A page count of -1 copies every page in one step; both the source and the
				// destination schema are "main".
				source.BackupDatabase(destination, "main", "main", -1, null, -1);
			}

			if (File.Exists(backupPath))
				File.Delete(backupPath);

			File.Move(tempPath, backupPath);
		}
	}
}
