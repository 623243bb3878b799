/*
 * Checks and changes the password of the core document database and of the activity report
 * database. EncryptAsync changes the password of each selected database in turn, logging each
 * choice, and logs and then rethrows any failure. SetPasswordAsync compares the old password from
 * the connection string with the new one, treating empty as none. When both are set it rekeys in
 * place. Otherwise it exports into a fresh file in the temp directory and swaps that file in for
 * the original. CheckPasswordAsync tries to open the core database with a candidate password.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.SQLite.DatabaseEncryption;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Reporting.ActivityReport;

namespace Shared.Storage.SQLite.Windows.DatabaseEncryption
{
	public class SQLiteDatabaseEncryptionService : ISQLiteDatabaseEncryptionService
	{
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly SQLiteActivityReportDatabaseProvider _sqlActivityReportDatabaseProvider;
		private readonly SQLiteDocumentDatabaseConnectionStringProvider _sqlDocumentDatabaseConnectionStringProvider;

		public SQLiteDatabaseEncryptionService(
			IGlobalAppSettingsSnapshot appSettingsSnapshot,
			SQLiteActivityReportDatabaseProvider sqlActivityReportDatabaseProvider,
			SQLiteDocumentDatabaseConnectionStringProvider sqlDocumentDatabaseConnectionStringProvider)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
			_sqlActivityReportDatabaseProvider = sqlActivityReportDatabaseProvider;
			_sqlDocumentDatabaseConnectionStringProvider = sqlDocumentDatabaseConnectionStringProvider;
		}

		public async Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken)
		{
			var cs = _sqlDocumentDatabaseConnectionStringProvider.ConnectionStringWithPassword(password);

			// A missing database file counts as a correct password, and true is returned without
			// opening anything.
			if (!File.Exists(new SQLiteConnectionStringBuilder(cs).DataSource))
				return true;

			using (var conn = new SQLiteConnection(cs, true))
			{
				try
				{
					// Opening with checkPassword runs a query after the key is applied, so a wrong
					// key fails here and not later.
					await conn
						.OpenAsync(true, cancellationToken)
						.ConfigureAwait(false);
					return true;
				}
				catch (SQLiteException ex)
				{
					// Error code 26 makes this return false; any other SQLite error is logged and
					// rethrown.
					if (ex.ErrorCode == 26)
						return false;

					ApplicationLog.WriteError(ex);
					throw;
				}
			}
		}

		public async Task EncryptAsync(string newPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken)
		{
			try
			{
				if (encryptCoreDatabase)
				{
					ApplicationLog.WriteInfo("Setting password for core database.");
					await EncryptCoreDatabaseAsync(newPassword, cancellationToken).ConfigureAwait(false);
				}
				else
				{
					ApplicationLog.WriteInfo("Setting password for core database skipped.");
				}

				if (encryptReportsDatabase)
				{
					ApplicationLog.WriteInfo("Setting password for reports database.");
					await EncryptReportsDatabaseAsync(newPassword, cancellationToken).ConfigureAwait(false);
				}
				else
				{
					ApplicationLog.WriteInfo("Setting password for reports database skipped.");
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				throw;
			}
		}

		private async Task EncryptCoreDatabaseAsync(string newPassword, CancellationToken cancellationToken)
		{
			await EncryptDatabaseAsync(
				newPassword,
				_sqlDocumentDatabaseConnectionStringProvider.ConnectionString,
				cancellationToken).ConfigureAwait(false);
		}

		private async Task EncryptReportsDatabaseAsync(string newPassword, CancellationToken cancellationToken)
		{
			await EncryptDatabaseAsync(
				newPassword,
				_sqlActivityReportDatabaseProvider.ConnectionString,
				cancellationToken).ConfigureAwait(false);
		}

		private Task EncryptDatabaseAsync(string newPassword, string connectionString, CancellationToken cancellationToken)
		{
			return SetPasswordAsync(connectionString, _appSettingsSnapshot.TempDir(), newPassword, cancellationToken);
		}

		private async Task SetPasswordAsync(string connectionString, string tempDir, string newPassword, CancellationToken cancellationToken)
		{
			var cs = new SQLiteConnectionStringBuilder(connectionString);

			string databasePath = cs.DataSource;
			string oldPassword = cs.GetPassword();

			// Empty strings become null so that "" and no password compare equal; OpenAsync
			// applies no key in either case.
			oldPassword = oldPassword == "" ? null : oldPassword;
			newPassword = newPassword == "" ? null : newPassword;

			using (var connection = new SQLiteConnection(connectionString, true))
			{
				await connection.OpenAsync(true, cancellationToken).ConfigureAwait(false);
				// When the normalized passwords match, nothing changes. The connection has still
				// been opened with the password check, so a wrong current password throws before
				// this point.
				if (oldPassword == newPassword)
					return;

				// SQLite's own quote() turns the new password into a string literal that can be
				// put into the attach and rekey statements; a null password is quoted as an empty
				// string.
				string quotedNewPassword = await connection.QuoteAsync(newPassword ?? string.Empty, cancellationToken).ConfigureAwait(false);
				if (oldPassword == null || newPassword == null)
				{
					// SQLCipher supports rekeying, removing passwords and adding back, but after 
					// rekeying (at least to remove password), it seems we can not add back password. 
					// Therefore this (dirty) way. First encrypt to a new file, then switch files and delete old one.

					var tempDbPath =
						Path.Combine(tempDir,
							PathGenerator.GetNextFreeFilePath(Path.GetFileName(databasePath), ".pwdtemp"));

					try
					{
						// The temp file is created and keyed with the new password before it is
						// attached. CreateEmptyDatabaseAsync throws if a file already exists at
						// that path.
						await CreateEmptyDatabaseAsync(tempDbPath, newPassword, cancellationToken)
							.ConfigureAwait(false);
						string quotedTempDbPath = await connection.QuoteAsync(tempDbPath, cancellationToken).ConfigureAwait(false);
						await connection.ExecuteNonQueryAsync(
								$"attach database {quotedTempDbPath} AS tempx key {quotedNewPassword}",
								null,
								cancellationToken)
							.ConfigureAwait(false);
						// sqlcipher_export copies the schema and data of the open database into
						// the attached one, which carries the new key.
						await connection
							.ExecuteNonQueryAsync("select sqlcipher_export('tempx')", null, cancellationToken)
							.ConfigureAwait(false);
						await connection.ExecuteNonQueryAsync("detach database tempx", null, cancellationToken)
							.ConfigureAwait(false);
						// The connection is closed before the swap so the original file is not
						// held open while it is moved.
						connection.Close();
						ReplaceFile(databasePath, tempDbPath, tempDir);
					}
					finally
					{
						// After a successful swap the temp file has already been moved away, so
						// this removes only a file left behind by a failure.
						if (File.Exists(tempDbPath))
							File.Delete(tempDbPath);
					}
				}
				else
				{
					await connection.ExecuteNonQueryAsync($"PRAGMA rekey = {quotedNewPassword}", null, cancellationToken)
						.ConfigureAwait(false);
				}
			}
		}

		private async Task<string> CreateEmptyDatabaseAsync(string path, string password, CancellationToken cancellationToken)
		{
			if (File.Exists(path))
				throw new InvalidOperationException($"File {path} already exists.");

			// An empty or null password is still encoded into CPassword; OpenAsync sets a key only
			// when the password is non-empty, so such a file stays unencrypted.
			using (var connection = new SQLiteConnection(
				$"DataSource={path};CPassword={SQLiteHelper.EncodeForConnectionString(password)}", true))
			{
				await connection.OpenAsync(true, cancellationToken).ConfigureAwait(false);
			}

			return path;
		}

		private void ReplaceFile(string path, string replaceWithPath, string tempDir)
		{
			// The original is moved into the temp directory under a ".replacetemp" name, and the
			// replacement is then moved into its path. On failure the original is moved back
			// before rethrowing. The original is deleted only after the replacement is in place.
			string oldDbTempPath =
				Path.Combine(tempDir,
					PathGenerator.GetNextFreeFilePath(Path.GetFileName(path), ".replacetemp"));

			File.Move(path, oldDbTempPath);

			try
			{
				File.Move(replaceWithPath, path);
			}
			catch
			{
				File.Move(oldDbTempPath, path);
				throw;
			}

			File.Delete(oldDbTempPath);
		}
	}
}
