/*
 * Runs the migration as a startup service step. StartAsync creates one MigrationInfo and passes it
 * through each later stage in a fixed order, so each stage can use what the stages before it
 * recorded. MigrationResult.Completed is set only after every awaited stage returns without
 * throwing. StopAsync does nothing.
 */
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        /// <summary>
        /// Returns a finished task right away, as there is no work to stop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var migrationInfo = new MigrationInfo();
            // This first overload takes only the token and runs before the shared MigrationInfo is
            // used.
            await MigrateAsync(cancellationToken).ConfigureAwait(false);
            await MigrateQuickBooksAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            await MapTimelinesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            await MigrateTimelinesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            await MigrateAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            // This is reached only if no stage threw, so an exception leaves Completed unset.
            MigrationResult.Completed = true;
            return StartupServiceStartResult.Success;
        }

        private async Task MigrateClientDatabaseAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(MigrateClientDatabaseAsync)))
            {
                var databaseSettings = sourceDatabaseReader.GetDatabaseSettings(cancellationToken);
                // Without source settings there is no database id for the environment document, so
                // nothing is written.
                if (databaseSettings == null)
                {
                    ApplicationLog.WriteInfo("Source database settings were not found. Migration will be skipped.");
                    return;
                }
                // The instance name is stored when it is explicitly not the default, or when the
                // flag is unknown and the name differs from this device's name. For example, a
                // null flag with name "SQL2" on device "PC1" is stored.
                if (!string.IsNullOrEmpty(databaseSettings.InstanceName) &&
                    (databaseSettings.IsDefaultInstanceName == false || (!databaseSettings.IsDefaultInstanceName.HasValue && databaseSettings.InstanceName != SystemInfo.Current.DeviceSystemName)))
                {
                    using (var updater = await appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
                    {
                        updater.Update(nameof(GlobalAppSettings.InstanceName), databaseSettings.InstanceName);
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                using (var transaction = await sqlDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    await targetCoreDatabase.CreateEnvironmentDocumentAsync(transaction, databaseSettings.DatabaseId, cancellationToken).ConfigureAwait(false);
                    // The document is kept only if creation succeeds and this commit runs.
                    transaction.Commit();
                }
            }
        }

        private static IEnumerable<SourceTimeline> OrderTimelines(IEnumerable<SourceTimeline> timelines)
        {
            // Sorts by creation time, with TimelineId breaking ties, so equal timestamps still
            // come out in a fixed order.
            return timelines.OrderBy(y => y.CreatedUtc).ThenBy(y => y.TimelineId);
        }
    }
}
