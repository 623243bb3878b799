/*
 * Abstracts one concrete database for the updater. It covers identity (key and name), connections
 * and pool shutdown, and an update unit of work that StartUpdate opens and CommitUpdate finishes
 * on the same queryable. It also covers existence and error checks, creation, backup swapping and
 * version decisions.
 */
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization
{
	public interface IDatabaseUpdaterProvider
	{
		string DatabaseKey { get; }
		string DatabaseName { get; }
		IDatabaseConnection OpenConnection();
		Task CloseConnectionPoolAsync(System.Threading.CancellationToken cancellationToken);
		IDatabaseQueryable StartUpdate();
		void CommitUpdate(IDatabaseQueryable queryable);

		bool DatabaseExists();
		string CheckDatabaseForErrors();
		void CreateDatabase();
		/// <summary>
		/// Returns a separate provider for the backup copy, which is later passed to
		/// SwitchDatabaseWithTemporaryBackup.
		/// </summary>
		IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup();
		void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup);

		DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
		/// <summary>
		/// Takes the same three inputs as CheckDatabaseVersion and returns the subset of updaters
		/// to run.
		/// </summary>
		ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
	}
}
