/*
 * Wraps one SQLite database file, named by a connection string, for the generic database updater.
 * It opens non-pooled connections and transactions, checks integrity, creates the file, and does
 * the backup-and-swap used during upgrades. CreateTemporaryDatabaseBackup copies the live file to
 * a free path in the temp directory and returns a second provider for that copy through the
 * factory. After the copy has been updated, SwitchDatabaseWithTemporaryBackup moves the live file
 * aside and moves the copy into its place. Version checks are passed unchanged to
 * SqlUpgradeHelper.
 */
using System;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
	public class SQLiteDatabaseUpdateProvider : IDatabaseUpdaterProvider
	{
		/// <summary>
		/// Used to build the provider for the backup copy, so that provider gets the same temp-file
		/// handler and SQLite providers as this one.
		/// </summary>
		private readonly SQLiteDatabaseUpdateProviderFactory _providerFactory;
		private readonly TempFileHandler _tempFileHandler;
		private readonly ISQLiteDatabaseProvider _provider;
		private readonly SQLiteDatabaseProvider _databaseProvider;
		private readonly SQLiteDatabase _database;
		private readonly string _connectionString;

		public string DatabaseKey { get; }
		public string DatabaseName { get; }
		public string DatabasePath { get; }

		public SQLiteDatabaseUpdateProvider(
			SQLiteDatabaseUpdateProviderFactory providerFactory,
			TempFileHandler tempFileHandler,
			ISQLiteDatabaseProvider provider, 
			SQLiteDatabaseProvider databaseProvider,
			string connectionString)
		{
			_providerFactory = providerFactory;
			_tempFileHandler = tempFileHandler;
			_provider = provider;
			_databaseProvider = databaseProvider;
			// Connections and transactions below come from a non-pooled database object for this
			// connection string.
			_database = databaseProvider.GetNonConnectionPooledDatabase(connectionString);
			_connectionString = connectionString;
			// The path is resolved from the connection string by the injected provider.
			// DatabaseName reuses this path, and DatabaseKey prefixes the raw connection string
			// with "sqlite:".
			DatabasePath = provider.GetDatabasePath(_connectionString);
			DatabaseKey = $"sqlite:{connectionString}";
			DatabaseName = DatabasePath;
		}

		public IDatabaseConnection OpenConnection()
		{
			// Waits synchronously on the asynchronous open, with no cancellation, to fit this
			// method's synchronous signature.
			return _database.OpenConnectionAsync(System.Threading.CancellationToken.None).Result;
		}

		public System.Threading.Tasks.Task CloseConnectionPoolAsync(System.Threading.CancellationToken cancellationToken)
		{
			return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
		}

		public IDatabaseQueryable StartUpdate()
		{
			// The returned queryable is what CommitUpdate expects to receive back.
			return _database.StartTransactionAsync(System.Threading.CancellationToken.None).Result;
		}

		/// <summary>
		/// Only a SQLiteDatabaseTransaction, as returned by StartUpdate, is accepted; any other
		/// IDatabaseQueryable makes the cast throw InvalidCastException.
		/// </summary>
		public void CommitUpdate(IDatabaseQueryable queryable)
		{
			((SQLiteDatabaseTransaction)queryable).Commit();
		}

		public virtual bool DatabaseExists()
		{
			// Existence is judged only by the file on disk, without opening it.
			return System.IO.File.Exists(DatabasePath);
		}

		/// <summary>
		/// Null when SQLite's integrity check finds nothing wrong, else what it reported.
		/// </summary>
		public virtual string CheckDatabaseForErrors()
		{
			using (var connection = OpenConnection())
			{
				var result = connection.ExecuteScalarAsync("pragma integrity_check", System.Threading.CancellationToken.None).Result?.ToString();
				return result == "ok" ? null : result;
			}
		}

		public virtual void CreateDatabase()
		{
			// An existing file is never overwritten.
			if (DatabaseExists())
			{
				throw new InvalidOperationException($"Database file '{DatabasePath}' already exists.");
			}

			_provider.CreateDatabase(DatabasePath);
			ApplicationLog.WriteInfo($"Database file '{DatabasePath}' created.");
		}

		public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
		{
			ConsoleWriter.Info("Creating database backup ...");
			// The backup path is built from the database path mapped into the temp directory with
			// an ".Upgrade" suffix, through PathGenerator.GetNextFreeFilePath.
			string backupPath = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(DatabasePath), ".Upgrade");
			// The temp directory must exist first because File.Copy does not create missing
			// directories.
			_tempFileHandler.EnsureTempDirectoryExists();
			// Overwrite is not requested, so File.Copy throws if backupPath already exists.
			System.IO.File.Copy(DatabasePath, backupPath);

			// The new provider points at the copy; its connection string equals this one except
			// for the data source.
			return _providerFactory.Create(_provider.GetConnectionStringWithNewPath(_connectionString, backupPath));
		}

		public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
		{
			// The backup must be a SQLiteDatabaseUpdateProvider, such as one returned by
			// CreateTemporaryDatabaseBackup, or the cast throws.
			string backupPath = ((SQLiteDatabaseUpdateProvider)backup).DatabasePath;
			string oldDatabaseBackupPath = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(backupPath), ".Backup");
			// The live file is moved aside first so the copy can take its exact path. The old file
			// stays at oldDatabaseBackupPath and is not deleted here.
			System.IO.File.Move(DatabasePath, oldDatabaseBackupPath);

			try
			{
				System.IO.File.Move(backupPath, DatabasePath);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				// If moving the copy in fails, the original is moved back before rethrowing, so
				// the database path is not left without a file.
				System.IO.File.Move(oldDatabaseBackupPath, DatabasePath);
				throw;
			}
		}

		public DatabaseVersionCheckResult CheckDatabaseVersion(
			DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
		}

		public ISqlDatabaseVersionUpdater[] GetUpgraders(
			DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
		}
	}
}
