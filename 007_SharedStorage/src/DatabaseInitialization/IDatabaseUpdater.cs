/*
 * Describes a per-database updater that exposes its provider and name, checks the version, brings
 * the database up to date and records last use. It also offers an asynchronous lock and unlock
 * pair, where locking returns a boolean.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.DatabaseInitialization
{
	public interface IDatabaseUpdater
	{
		IDatabaseUpdaterProvider Provider { get; }
		string DatabaseName { get; }
		DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider);
		Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);
		Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);
		Task<bool> LockDatabaseAsync(CancellationToken cancellationToken);
		Task UnlockDatabaseAsync(CancellationToken cancellationToken);
	}
}
