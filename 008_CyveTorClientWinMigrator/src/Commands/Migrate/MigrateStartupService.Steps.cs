using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    /// <summary>
    /// The steps StartAsync names, joined to the pieces that hold their work.
    /// </summary>
    public partial class MigrateStartupService : IStartupService
    {
        private readonly string storageUserPassword;

        private Task MigrateAsync(CancellationToken cancellationToken)
        {
            return MigrateClientDatabaseAsync(null, cancellationToken);
        }

        private Task MigrateQuickBooksAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            return SaveQuickBooksSettings(cancellationToken);
        }

        /// <summary>
        /// Gives every source server its target id before the timelines and timesheets that point
        /// at servers are migrated.
        /// </summary>
        private Task MapTimelinesAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            migrationInfo.StorageUserPassword = storageUserPassword;
            ServerHelper.CreateSettingsServerDtos(sourceDatabaseReader, passwordEncryptor, migrationInfo, cancellationToken);
            return Task.CompletedTask;
        }

        private Task MigrateAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            return RunMigrationStepsAsync(migrationInfo, cancellationToken);
        }

        /// <summary>
        /// Tag sources follow the settings, which set the primary server they refer to.
        /// </summary>
        private async Task MigrateSettingsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            await Update(migrationInfo, cancellationToken).ConfigureAwait(false);
            await SaveTagSources(migrationInfo, cancellationToken).ConfigureAwait(false);
        }

        private Task<Tuple<ChangeLog, EntityKeyItem[]>> MigrateChangeLogsAsync(IDatabaseTransaction transaction, SourceTimeline sourceTimeline,
            Timeline createdTimeline, int itemCount, int totalItemCount, Dictionary<int, int> activityIds, CancellationToken cancellationToken)
        {
            return MigrateApplySourceActivitiesAsync(createdTimeline, transaction, sourceTimeline, activityIds, itemCount, totalItemCount, cancellationToken);
        }

        /// <summary>
        /// Returns the last content id written and the number of changes written.
        /// </summary>
        private Task<Tuple<int, int>> WriteChangesAsync(IDatabaseTransaction transaction, ConcurrentQueue<Change> changes, int lastContentId,
            int contentSize, string changeLogKey, bool writeAll, CancellationToken cancellationToken)
        {
            return StoreChanges(changes, lastContentId, lastContentId, writeAll, contentSize, changeLogKey, null, transaction, cancellationToken);
        }
    }
}
