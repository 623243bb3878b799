/*
 * Copies data from a source database into the target client's stores and into an immutable
 * DynamicSettings value. The constructor keeps the injected target databases, resolves the SQL
 * database named in the app settings and opens one SourceDatabaseReader that every loader shares.
 * Each loader reads one kind of source data through that reader under a profiler task and maps it.
 * Only when there is something to store does it replace the caller's settings, through the ref
 * parameter, with an updated copy. Callers pass the same settings variable from one loader to the
 * next so that each update builds on the last.
 */
using System.Linq;
using System.Threading;
using Encryption;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using CyveTor.Client.Win.Migrator.Encryption;
using Shared.Storage.AppSettings;
using Shared.Storage.Databases.Sql;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timesheets;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        private readonly TargetCoreDatabase targetCoreDatabase;
        private readonly IDeviceInfoReader deviceInfoReader;
        private readonly ISqlDatabase sqlDatabase;
        private readonly ITimelineService timelineService;
        private readonly IChangeLogEntityKeyIndexDatabase entityKeyIndexDatabase;
        private readonly GlobalAppSettings appSettings;
        private readonly ProgressReport progressReport;
        private readonly StatisticsDatabase statisticsDatabase;
        private readonly TimesheetDatabase timesheetDatabase;
        private readonly LastActiveTagDatabase lastActiveTagDatabase;
        private readonly RecentSearchesDatabase recentSearchesDatabase;
        private readonly QuickBooksSettingsDatabase quickBooksSettingsDatabase;
        private readonly SettingsDatabase settingsDatabase;
        private readonly TagSourceInstanceDatabase tagSourceInstanceDatabase;
        private readonly TagCombinationListDatabase tagCombinationListDatabase;
        private readonly IPasswordEncryptor passwordEncryptor;
        private readonly SourceDatabaseReader sourceDatabaseReader;
        private const double ProgressCapPercent = 95d;

        public MigrateStartupService(
            MigrateConfiguration configuration,
            SQLiteDatabaseProvider targetDatabaseProvider,
            TargetCoreDatabase targetCoreDatabase,
            IDeviceInfoReader deviceInfoReader,
            ITimelineService timelineService,
            IChangeLogEntityKeyIndexDatabase entityKeyIndexDatabase,
            GlobalAppSettings appSettings,
            ProgressReport progressReport,
            StatisticsDatabase statisticsDatabase,
            TimesheetDatabase timesheetDatabase,
            LastActiveTagDatabase lastActiveTagDatabase,
            RecentSearchesDatabase recentSearchesDatabase,
            QuickBooksSettingsDatabase quickBooksSettingsDatabase,
            SettingsDatabase settingsDatabase,
            TagSourceInstanceDatabase tagSourceInstanceDatabase,
            TagCombinationListDatabase tagCombinationListDatabase,
            IPasswordEncryptor passwordEncryptor)
        {
            this.targetCoreDatabase = targetCoreDatabase;
            this.deviceInfoReader = deviceInfoReader;
            this.timelineService = timelineService;
            this.entityKeyIndexDatabase = entityKeyIndexDatabase;
            this.appSettings = appSettings;
            this.progressReport = progressReport;
            this.statisticsDatabase = statisticsDatabase;
            this.timesheetDatabase = timesheetDatabase;
            this.lastActiveTagDatabase = lastActiveTagDatabase;
            this.recentSearchesDatabase = recentSearchesDatabase;
            this.quickBooksSettingsDatabase = quickBooksSettingsDatabase;
            this.settingsDatabase = settingsDatabase;
            this.tagSourceInstanceDatabase = tagSourceInstanceDatabase;
            this.tagCombinationListDatabase = tagCombinationListDatabase;
            this.passwordEncryptor = passwordEncryptor;
            this.storageUserPassword = configuration.DatabasePassword;
            // The connection string is read once from a settings snapshot under
            // "currentTimelineConnectionString", so a later change to the app settings does not
            // move this database. The provider is cast to ISqlDatabaseProvider to call
            // GetDatabase.
            this.sqlDatabase = ((ISqlDatabaseProvider)targetDatabaseProvider).GetDatabase(appSettings.GetSnapshot().Get<string>("currentTimelineConnectionString"));

            // A single reader serves all the loaders below. It opens the source path with the same
            // password that is stored for the target storage.
            this.sourceDatabaseReader = new SourceDatabaseReader(configuration.SourceDatabasePath, configuration.DatabasePassword);
        }

        /// <summary>
        /// Writes the mapped shortcuts only when there is at least one. An empty result leaves the
        /// settings untouched, so any value already held under that key survives.
        /// </summary>
        private void LoadTagShortcuts(ref DynamicSettings appSettings, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TargetAllMigration"))
            {
                TagShortcut[] primary = TagShortcutMapper.MapTagShortcuts(this.sourceDatabaseReader, cancellationToken);
                if (primary.Any())
                {
                    appSettings = appSettings.Update(
                        StringResources.ReadString(1059),
                        primary);
                }
            }
        }

        /// <summary>
        /// Unlike the shortcuts, the pinned tags are written whenever the converter returns a
        /// non-null array. An empty array is therefore stored and replaces any earlier value under
        /// that key.
        /// </summary>
        private void LoadPinnedTags(ref DynamicSettings appSettings, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TargetAllMigration"))
            {
                PinnedTag[] pinnedTags = PinnedTagConverter.ConvertPinnedTags(this.sourceDatabaseReader, cancellationToken);
                if (pinnedTags != null)
                {
                    appSettings = appSettings.Update(
                        StringResources.ReadString(1129),
                        pinnedTags);
                }
            }
        }

        /// <summary>
        /// Copies the source sequence value "LastActiveTagId" into the settings. A missing value
        /// (null) or 0 counts as nothing to carry over and returns with the settings unchanged; a
        /// value of 42 is stored as the int 42.
        /// </summary>
        private void LoadLastSequenceNumber(ref DynamicSettings appSettings, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MigrateTargetCore"))
            {
                int? lastActiveTagId = this.sourceDatabaseReader.GetSequenceValue("LastActiveTagId", cancellationToken);
                if (lastActiveTagId == null || lastActiveTagId == 0)
                {
                    return;
                }

                appSettings = appSettings.Update(
                    StringResources.ReadString(1228),
                    lastActiveTagId.Value);
            }
        }

        /// <summary>
        /// The helper returns the source id of the primary server together with DTOs that already
        /// carry target ids. The source id is recorded on migrationInfo. The primary DTO is then
        /// the one whose Id equals the target id mapped from that source id. For example, source id
        /// 3 mapped to target 7 makes the DTO with Id 7 primary and the rest other servers.
        /// </summary>
        private void SetPrimaryServerSettings(MigrationInfo migrationInfo, ref DynamicSettings appSettings, CancellationToken cancellationToken)
        {
            using (Profiler.Task(StringResources.ReadString(1271)))
            {
                var tuple = ServerHelper.CreateSettingsServerDtos(sourceDatabaseReader, passwordEncryptor, migrationInfo, cancellationToken);
                int? serverId = tuple.Item1;
                SettingsServerDto[] settingsServerDtos = tuple.Item2;

                // With no server DTOs, the method returns before SetPrimaryServer, so neither
                // migrationInfo nor the settings change.
                if (!settingsServerDtos.Any())
                {
                    return;
                }

                migrationInfo.SetPrimaryServer(serverId);
                // The primary server is the entry of the returned server id; with none, no primary
                // server is written and every entry is another server.
                SettingsServerDto primaryServer = serverId == null ? null : settingsServerDtos.First(item => item.Id == migrationInfo.SourceServerIdToTargetServerIdMap[serverId.Value]);
                // Except uses set semantics, so besides dropping the primary it also collapses
                // entries that compare equal. When primaryServer is null, every entry stays among
                // the other servers.
                SettingsServerDto[] otherServers = settingsServerDtos.Except(new[] { primaryServer }).ToArray();

                // Both keys are written in one chain. The primary entry is written even when it is
                // null, next to the array of the remaining servers.
                appSettings = appSettings.
                    Update(StringResources.ReadString(1308), primaryServer).
                    Update(StringResources.ReadString(1321), otherServers);
            }
        }
    }
}
