using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Shared.Storage.AppSettings;
using Shared.Storage.DocumentDb;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Windows;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timesheets;
using Xunit;

namespace Backend.Tests.Migrator
{
    [Collection(nameof(MigratorProgram))]
    public class MigrateCommandTests
    {
        private const string TimelineKey = "client-3f6d1c2a-8b41-4c1e-9a57-0d2c5e7b9a10-1";
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task MigrateCarriesTheOldDatabaseIntoTheNewStorage()
        {
            var dataDir = TestStorage.CreateDataDir();
            CreateOldDatabase(Path.Combine(dataDir, "CyveTor.sdf"));

            var (exitCode, output, error) = MigratorProgram.Run("Migrate", "-DataDir", dataDir, "-DataFileName", "CyveTor.sdf", "-DatabasePassword", "secret");

            Assert.Equal(0, exitCode);
            Assert.Equal("", error);
            Assert.EndsWith("Finished CyveTor rule migration.\nProgress: 100%\n", output.Replace("\r", ""));
            Assert.True(File.Exists(Path.Combine(dataDir, "CyveTor.sdf")));
            using var storage = await OpenMigratedStorageAsync(dataDir, "secret");

            // Identity: the old database id is this storage's environment.
            Assert.Equal("3f6d1c2a-8b41-4c1e-9a57-0d2c5e7b9a10", (await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(None)).EnvironmentId);
            // The newest user-set instance name, read through the settings as the client start joins them.
            await storage.Resolve<DatabaseSettingsSourceStartupService>().StartAsync(None);
            Assert.Equal("Office PC", storage.Resolve<GlobalAppSettings>().InstanceName);

            // The users timeline: folders, groups, group lists and activities as changes, keys indexed.
            var timelineService = storage.Resolve<ITimelineService>();
            var changes = (await timelineService.GetChangesAsync(TimelineKey, 0, 1000, 1000, None)).Changes;
            Assert.Equal(new[] { "Clients", "Projects" }, Values(changes, "folder", "name"));
            Assert.Equal(new[] { "Acme", "Website redesign", "Globex" }, Values(changes, "group", "name"));
            var redesign = changes.Single(c => c.EntityType == "group" && (string)c.NewValues["key"] == "Website redesign");
            Assert.True(redesign.NewValues.GetValue<bool>("skipColor"));
            Assert.Equal(changes.Single(c => c.NewValues.GetValueOrDefault<string>("key") == "Projects").EntityId, redesign.NewValues.GetValue<int>("folderId"));
            var groupLists = changes.Where(c => c.EntityType == "groupList").ToArray();
            Assert.Equal(new[] { "3,4", "8", "" }, groupLists.Select(c => string.Join(",", c.NewValues.GetValue<int[]>("groupIds"))));
            var activities = changes.Where(c => c.EntityType == "activity").ToArray();
            Assert.Equal(4, activities.Length);
            Assert.Equal("2020-03-02T09:00:00.0000000+01:00/2020-03-02T10:30:00.0000000+01:00", activities[0].NewValues.GetValue<string>(ActivityTimeInterval.FieldName));
            Assert.Equal(new[] { "Kick-off meeting", null, "Support", "No tags" }, activities.Select(a => a.NewValues.GetValueOrDefault<string>("notes")));
            Assert.Equal(groupLists[1].EntityId, activities[2].NewValues.GetValue<int>("groupListId"));
            Assert.Equal(redesign.EntityId, await timelineService.GetEntityIdByEntityKeyAsync(TimelineKey, "group", "Website redesign", None));

            // Views of both timelines; the calendar keeps its plug-in settings.
            storage.Resolve<TargetCoreDatabase>();
            var views = await new DocumentDatabase(storage.Resolve<SQLiteDatabaseProvider>(), storage.Resolve<SqlDocumentDatabase>(), ConnectionString(dataDir, "secret"))
                .GetAsync<ViewTimeline>(DocumentQuery.All, None);
            Assert.Equal(new[] { TimelineKey, "google/jane@example.org" }, views.OrderBy(v => v.TimelineId).Select(v => v.TimelineKey));
            Assert.Equal(4359668L, views.Single(v => v.TimelineId == 2).Properties.Single(p => p.Key.Equals("GroupColor", System.StringComparison.OrdinalIgnoreCase)).Value);

            var settings = await storage.Resolve<SettingsDatabase>().GetAsync(None);
            // Settings: shortcuts, pinned tags (billable as a tag), last active tag id, the primary server.
            Assert.Equal("Hotline", (string)settings.Get<JArray>("#StringResource1059")[0]["Notes"]);
            Assert.Equal(new[] { "Acme", "Website redesign", "Billable" }, settings.Get<JArray>("#StringResource1129")[0]["Tags"].ToObject<string[]>());
            Assert.Equal(42, settings.Get<int>("#StringResource1228"));
            Assert.Equal("https://server.example.org", settings.Get<string>("#StringResource1308.Url"));

            // Recent searches on a migrated timeline only; QuickBooks settings; statistics.
            var recentSearch = (await DocumentsAsync<RecentSearches>(storage, storage.Resolve<RecentSearchesDatabase>())).Single().Searches.Single();
            Assert.Equal(("Acme", TimelineKey), (recentSearch.SearchText, recentSearch.TimelineKey));
            Assert.Equal("Consulting", (await storage.Resolve<QuickBooksSettingsDatabase>().GetSingleAsync(None)).ServiceItemText);
            var statistics = (await DocumentsAsync<StatisticsGroupDto>(storage, storage.Resolve<StatisticsDatabase>())).Single();
            Assert.Equal(new[] { "Acme and projects", "Top clients", "Everything", "Top of a removed timeline" }, statistics.Statistics.Select(s => s.Name));
            Assert.Equal(new[] { "Projects" }, statistics.Statistics[0].Folders);
            Assert.Equal(5, statistics.Statistics[1].TopCount);

            // Tag sources: the primary server's tag source loses its server id; its cache follows it.
            var tagSources = await DocumentsAsync<TagSourceInstanceDocument>(storage, storage.Resolve<TagSourceInstanceDatabase>());
            Assert.Equal(new[] { "serverTags", "csvFile" }, tagSources.Select(t => t.ServiceProviderId));
            var cache = (await DocumentsAsync<TagCombinationListDto>(storage, storage.Resolve<TagCombinationListDatabase>())).Single();
            Assert.Equal(tagSources[0].TagSourceInstanceId, cache.TagCombinationListId);

            // Timesheet: local, server and plug-in timelines kept, an unknown one dropped.
            var timesheet = (await storage.Resolve<TimesheetDatabase>().GetAllByOwnerIdAsync(0, None)).Single();
            var serverId = settings.Get<string>("#StringResource1308.Id");
            Assert.Equal($"[Path] ;{serverId};team-timeline;[Path] https://calendar.example.org", timesheet.DataFromIds);
            Assert.Equal((3, true, false), (timesheet.DateRangeType, timesheet.HideZeroResultColumns, timesheet.UseDecimalFormat));

            // Last active task state.
            var pomodoro = (await DocumentsAsync<LastPomodoroTag>(storage, storage.Resolve<LastActiveTagDatabase>())).Single();
            Assert.Equal(("Focus", "Break"), (pomodoro.WorkTag.Notes, pomodoro.BreakTag.Tags.Single()));
        }

        [Fact]
        public async Task MigrateWithNoServerOfTheStoragePasswordWritesNoPrimaryServer()
        {
            var dataDir = TestStorage.CreateDataDir();
            CreateOldDatabase(Path.Combine(dataDir, "CyveTor.sdf"));

            var (exitCode, _, error) = MigratorProgram.Run("Migrate", "-DataDir", dataDir, "-DataFileName", "CyveTor.sdf");

            Assert.Equal((0, ""), (exitCode, error));
            using var storage = await OpenMigratedStorageAsync(dataDir, null);
            var settings = await storage.Resolve<SettingsDatabase>().GetAsync(None);
            Assert.Null(settings.Get<JObject>("#StringResource1308"));
            Assert.Equal("https://server.example.org", (string)settings.Get<JArray>("#StringResource1321").Single()["Url"]);
        }

        private static string[] Values(Change[] changes, string entityType, string field)
        {
            return changes.Where(c => c.EntityType == entityType).Select(c => c.NewValues.GetValue<string>(field)).ToArray();
        }

        /// <summary>
        /// The documents of one type, read with the configuration its target database (resolved by
        /// the caller) set.
        /// </summary>
        private static Task<T[]> DocumentsAsync<T>(TestStorage storage, object configuredBy)
        {
            return storage.Resolve<DocumentDatabase>().GetAsync<T>(DocumentQuery.All, None);
        }

        internal static void CreateOldDatabase(string path)
        {
            var script = File.ReadAllText(Path.Combine(FindTestsFolder(), "Migrator", "OldDatabase.sql"));
            // Opened through the storage's provider, which picks the SQLite library first.
            using var connection = new WindowsSQLiteDatabaseProvider().CreateConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = script;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The migrated file opened with the storage the program wires, under the old database's password.
        /// </summary>
        internal static Task<TestStorage> OpenMigratedStorageAsync(string dataDir, string password)
        {
            var appSettings = new GlobalAppSettings(new DynamicSettings().Update(Tokens.DataDir, dataDir).Update(Tokens.ConnectionString, ConnectionString(dataDir, password)));
            return TestStorage.CreateAsync(dataDir, register: builder =>
            {
                builder.RegisterInstance(appSettings);
                builder.Register(c => new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>())).SingleInstance();
                foreach (var type in new[] { typeof(TargetCoreDatabase), typeof(RecentSearchesDatabase), typeof(StatisticsDatabase), typeof(LastActiveTagDatabase), typeof(TagSourceInstanceDatabase), typeof(TagCombinationListDatabase) })
                    builder.RegisterType(type).SingleInstance();
            });
        }

        private static string ConnectionString(string dataDir, string password)
        {
            return $"{new SQLiteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "CyveTorCore.db") }.ConnectionString};Password=\"{password}\"";
        }

        private static string FindTestsFolder()
        {
            var folder = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Migrator", "OldDatabase.sql")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
