using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Brings one named schema chain of a database to the newest of its updaters, and keeps the
    /// lock that stops two processes from doing so at once in the database's registry.
    /// </summary>
    public class SqlDatabaseUpdater : IDatabaseUpdater
    {
        private readonly DatabaseVersionTable _versionTable;
        private readonly DatabaseRegistryTable _registryTable;
        private readonly IDatabaseLockCurrentProcessNameProvider _lockCurrentProcessNameProvider;
        private readonly ISqlDatabaseVersionUpdater[] _updaters;

        public SqlDatabaseUpdater(
            ISqlDatabaseUpdaterProviderFactory updaterProviderFactory,
            DatabaseVersionTable versionTable,
            DatabaseRegistryTable registryTable,
            IDatabaseLockCurrentProcessNameProvider lockCurrentProcessNameProvider,
            string connectionString,
            string databaseName,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            _versionTable = versionTable;
            _registryTable = registryTable;
            _lockCurrentProcessNameProvider = lockCurrentProcessNameProvider;
            _updaters = updaters;
            DatabaseName = databaseName;
            Provider = updaterProviderFactory.Create(connectionString);
        }

        public IDatabaseUpdaterProvider Provider { get; }

        public string DatabaseName { get; }

        private string LockKey => $"Database/{DatabaseName}/Lock";

        public DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider)
        {
            using (var connection = provider.OpenConnection())
            {
                if (!_registryTable.TableExistsAsync(connection, CancellationToken.None).Result)
                    return DatabaseVersionCheckResult.UpgradeNeeded;

                return provider.CheckDatabaseVersion(
                    _versionTable.GetLatestVersion(connection, _registryTable, DatabaseName),
                    _versionTable.GetLastUse(connection, _registryTable, DatabaseName),
                    _updaters);
            }
        }

        /// <summary>
        /// Runs in one transaction: updaters above the stored version upgrade, those at or below it
        /// only re-apply their patch.
        /// </summary>
        public async Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
        {
            var queryable = provider.StartUpdate();
            try
            {
                await _registryTable.EnsureTableExistsAsync(queryable, cancellationToken).ConfigureAwait(false);
                var latestVersionRow = _versionTable.GetLatestVersion(queryable, _registryTable, DatabaseName);
                var lastUseRow = _versionTable.GetLastUse(queryable, _registryTable, DatabaseName);

                foreach (var updater in provider.GetUpgraders(latestVersionRow, lastUseRow, _updaters))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (latestVersionRow != null && updater.Version <= latestVersionRow.Version)
                        updater.Patch(queryable, DatabaseName);
                    else
                        latestVersionRow = updater.Upgrade(queryable, _registryTable, DatabaseName, latestVersionRow, SetDatabaseVersion);
                }

                provider.CommitUpdate(queryable);
            }
            finally
            {
                (queryable as IDisposable)?.Dispose();
            }
        }

        public async Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
        {
            var queryable = provider.StartUpdate();
            try
            {
                var latestVersionRow = _versionTable.GetLatestVersion(queryable, _registryTable, DatabaseName);
                _versionTable.SetLastUse(queryable, _registryTable, DatabaseName,
                    new DatabaseLastUseDetails(latestVersionRow?.Version.ToString(), SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion?.ToString()));
                provider.CommitUpdate(queryable);
            }
            finally
            {
                (queryable as IDisposable)?.Dispose();
            }
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// False while another living process holds the lock; a lock left by a process that has
        /// ended is taken over.
        /// </summary>
        public async Task<bool> LockDatabaseAsync(CancellationToken cancellationToken)
        {
            var queryable = Provider.StartUpdate();
            try
            {
                await _registryTable.EnsureTableExistsAsync(queryable, cancellationToken).ConfigureAwait(false);
                var current = _registryTable.GetByKey(queryable, LockKey);
                var lockDto = new DatabaseLockDto
                {
                    ProcessId = Process.GetCurrentProcess().Id,
                    ProcessName = _lockCurrentProcessNameProvider?.GetCurrentProcessName() ?? Process.GetCurrentProcess().ProcessName
                };

                if (current == null)
                    await _registryTable.CreateAsync(queryable, LockKey, JsonConvert.SerializeObject(lockDto), cancellationToken).ConfigureAwait(false);
                else
                {
                    var holder = JsonConvert.DeserializeObject<DatabaseLockDto>(current.Value);
                    if (holder.ProcessId != lockDto.ProcessId && IsProcessRunning(holder))
                        return false;
                    await _registryTable.UpdateAsync(queryable, LockKey, JsonConvert.SerializeObject(lockDto), current.Timestamp, cancellationToken).ConfigureAwait(false);
                }

                Provider.CommitUpdate(queryable);
                return true;
            }
            finally
            {
                (queryable as IDisposable)?.Dispose();
            }
        }

        public async Task UnlockDatabaseAsync(CancellationToken cancellationToken)
        {
            var queryable = Provider.StartUpdate();
            try
            {
                var current = _registryTable.GetByKey(queryable, LockKey);
                if (current != null && JsonConvert.DeserializeObject<DatabaseLockDto>(current.Value).ProcessId == Process.GetCurrentProcess().Id)
                {
                    await _registryTable.DeleteAsync(queryable, LockKey, current.Timestamp, cancellationToken).ConfigureAwait(false);
                    Provider.CommitUpdate(queryable);
                }
            }
            finally
            {
                (queryable as IDisposable)?.Dispose();
            }
        }

        private DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string details, RandomSequence currentTimestamp)
        {
            return _versionTable.SetVersion(queryable, _registryTable, databaseName, version, details, currentTimestamp);
        }

        private static bool IsProcessRunning(DatabaseLockDto holder)
        {
            try
            {
                return !Process.GetProcessById(holder.ProcessId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
