using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.DatabaseInitialization
{
    /// <summary>
    /// Creates missing databases and brings every registered schema chain to its newest version.
    /// An existing database is upgraded on a copy that replaces it only when the upgrade succeeded.
    /// </summary>
    public class DatabaseInitializer
    {
        private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(500);

        private readonly IDatabaseUpdater[] _updaters;
        private readonly IDatabaseUpdateNotifier _updateNotifier;

        public DatabaseInitializer(IEnumerable<IDatabaseUpdater> updaters, IDatabaseUpdateNotifier updateNotifier = null)
        {
            _updaters = updaters.ToArray();
            _updateNotifier = updateNotifier;
        }

        /// <summary>
        /// False when initialization failed or did not end within the timeout; a null timeout
        /// waits as long as it takes.
        /// </summary>
        public async Task<bool> InitializeAsync(TimeSpan? timeout, CancellationToken cancellationToken)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (timeout.HasValue)
                    timeoutSource.CancelAfter(timeout.Value);
                try
                {
                    var createdDatabases = new HashSet<string>();
                    foreach (var updater in _updaters)
                        await InitializeAsync(updater, createdDatabases, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    ApplicationLog.WriteError($"Database initialization did not finish within {timeout}.");
                    return false;
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    ApplicationLog.WriteError(e);
                    return false;
                }
            }

            _updateNotifier?.DatabaseInitializationCompleted();
            return true;
        }

        public async Task UninitializeAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            foreach (var updater in _updaters)
                await updater.Provider.CloseConnectionPoolAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A database created in this run is upgraded in place, for each schema chain it holds.
        /// </summary>
        private async Task InitializeAsync(IDatabaseUpdater updater, HashSet<string> createdDatabases, CancellationToken cancellationToken)
        {
            var provider = updater.Provider;
            if (!provider.DatabaseExists())
            {
                provider.CreateDatabase();
                createdDatabases.Add(provider.DatabaseName);
            }
            var isNewDatabase = createdDatabases.Contains(provider.DatabaseName);

            while (!await updater.LockDatabaseAsync(cancellationToken).ConfigureAwait(false))
                await Task.Delay(LockRetryDelay, cancellationToken).ConfigureAwait(false);

            try
            {
                var checkResult = updater.CheckDatabaseVersion(provider);
                if (checkResult == DatabaseVersionCheckResult.IncompatibleVersion)
                    throw new DatabaseInitializationException($"Database '{updater.DatabaseName}' in '{provider.DatabaseName}' has a newer version than this application supports.");

                if (checkResult == DatabaseVersionCheckResult.UpgradeNeeded)
                {
                    _updateNotifier?.UpgradeStarted();
                    if (isNewDatabase)
                        await updater.EnsureDatabaseUpdatedAsync(provider, cancellationToken).ConfigureAwait(false);
                    else
                        await UpgradeOnCopyAsync(updater, provider, cancellationToken).ConfigureAwait(false);
                }

                await updater.SetLastUseAsync(provider, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await updater.UnlockDatabaseAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        private static async Task UpgradeOnCopyAsync(IDatabaseUpdater updater, IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
        {
            var errors = provider.CheckDatabaseForErrors();
            if (errors != null)
                throw new DatabaseInitializationException($"Database '{provider.DatabaseName}' is damaged: {errors}");

            // Pooled connections would keep the old file open while it is swapped.
            await provider.CloseConnectionPoolAsync(cancellationToken).ConfigureAwait(false);
            var backup = provider.CreateTemporaryDatabaseBackup();
            await updater.EnsureDatabaseUpdatedAsync(backup, cancellationToken).ConfigureAwait(false);
            provider.SwitchDatabaseWithTemporaryBackup(backup);
        }
    }
}
