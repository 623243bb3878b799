using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Autofac;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.GroupReportByTime;
using Shared.Storage.Reporting.ReportQueries.TopGroups;
using Shared.Storage.Reporting.ReportQueries.TopGroupUsers;
using Shared.Storage.Reporting.ReportQueries.UntaggedTime;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;
using Shared.Storage.SQLite.Reporting;
using Shared.Storage.SQLite.Reporting.ActivityReport;
using Shared.Storage.SQLite.Reporting.ActivityReport.Updaters;
using Shared.Storage.Tagging;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Backend.Tests.Reporting
{
    public class ReportingTests
    {
        private const int OwnerId = 7;
        private static readonly CancellationToken Ct = CancellationToken.None;
        private static readonly Date Day1 = new Date(2026, 3, 2);
        private static readonly Date Day2 = new Date(2026, 3, 3);

        private static ActivityTimeInterval Time(Date day, int fromHour, int fromMinute, int toHour, int toMinute)
        {
            var offset = TimeSpan.FromHours(1);
            return ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(day.DateTime.AddHours(fromHour).AddMinutes(fromMinute), offset),
                new DateTimeOffset(day.DateTime.AddHours(toHour).AddMinutes(toMinute), offset));
        }

        private static async Task<SystemEnvironment> EnvironmentAsync(TestStorage storage)
        {
            return SystemEnvironment.CreateCurrent(SystemInfo.Current, await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(Ct));
        }

        private static async Task<Timeline> CreateTimelineAsync(TestStorage storage, ChangeLogSchema schema)
        {
            return await storage.Resolve<ITimelineService>().CreateTimelineAsync(
                CreateTimeline.ClientMaster(Guid.NewGuid().ToString("N"), OwnerId, schema.Type.Name, schema, new TimelineProperty[0], await EnvironmentAsync(storage)), Ct);
        }

        /// <summary>
        /// Groups (by key) and activities (group key, time) written as one batch of changes.
        /// </summary>
        private static async Task<Timeline> AddActivitiesAsync(TestStorage storage, Timeline timeline, string[] groupKeys, params (string GroupKey, ActivityTimeInterval Time, bool IsActive)[] activities)
        {
            var changeId = timeline.GetLastChangeId();
            var entityId = timeline.EntityId;
            var changes = new List<Change>();
            var groupIds = new Dictionary<string, int>();
            foreach (var key in groupKeys)
            {
                changes.Add(Change.CreateNew(changeId = changeId.Next(), EntityTypes.Group, groupIds[key] = ++entityId,
                    EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("key", key), new KeyValuePair<string, object>("name", key))));
            }
            foreach (var a in activities)
            {
                changes.Add(Change.CreateNew(changeId = changeId.Next(), EntityTypes.Activity, ++entityId, EntityValues.CreateNonNullValues(
                    new KeyValuePair<string, object>("groupId", a.GroupKey == null ? (object)null : groupIds[a.GroupKey]), a.Time.CreateFieldValue(), new KeyValuePair<string, object>("isActive", a.IsActive))));
            }
            return await storage.Resolve<ITimelineService>().AddChangesAsync(timeline, changes, null, await EnvironmentAsync(storage), false, Ct);
        }

        /// <summary>
        /// One run of the report updating the application starts; an error it reports fails the test.
        /// </summary>
        private static async Task UpdateReportsAsync(TestStorage storage)
        {
            var errors = new List<Exception>();
            using (storage.Resolve<IObservable<ReportStatusChanged>>().Subscribe(new StatusObserver(errors)))
            {
                await storage.Resolve<ReportUpdateController>().UpdateReportsAsync(Ct);
            }
            Assert.Empty(errors);
        }

        private class StatusObserver : IObserver<ReportStatusChanged>
        {
            private readonly List<Exception> _errors;
            public StatusObserver(List<Exception> errors) { _errors = errors; }
            public void OnNext(ReportStatusChanged value) { if (value.Exception != null) _errors.Add(value.Exception); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        private static CommonReportQuery ReportQuery(ReportGroupType groupType, params Timeline[] timelines)
        {
            return new CommonReportQuery(new[] { groupType },
                timelines.Select(t => new CommonReportTimeline
                {
                    TimelineKey = t.TimelineKey, TimelinePublishKey = t.PublishKey, DeviceName = "Desk", SchemaName = t.Schema.Type.Name,
                    Owner = new CommonReportUser { UserId = OwnerId, DisplayName = "Owner", Username = "owner" }
                }).ToArray(),
                null, 0, DayOfWeek.Monday);
        }

        /// <summary>
        /// Tags Alpha and Beta on two days over computer usage that runs half an hour past the
        /// tagged time on the first day and again for an hour in its afternoon.
        /// </summary>
        private static async Task<(Timeline Tags, Timeline Usage)> WriteTaggedDaysAsync(TestStorage storage)
        {
            var usage = await AddActivitiesAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.ComputerUsage), new string[0],
                (null, Time(Day1, 9, 0, 12, 0), true), (null, Time(Day1, 12, 0, 13, 0), false), (null, Time(Day1, 14, 0, 15, 0), true), (null, Time(Day2, 9, 0, 10, 0), true));
            var tags = await CreateTimelineAsync(storage, ChangeLogSchemas.Tag);
            foreach (var (tag, time) in new[] { ("Alpha", Time(Day1, 9, 0, 10, 0)), ("Beta", Time(Day1, 10, 0, 11, 30)), ("Alpha", Time(Day2, 9, 0, 10, 0)) })
            {
                tags = await SaveTagAsync(storage, tags, tag, time);
            }
            await UpdateReportsAsync(storage);
            return (tags, usage);
        }

        private static async Task<Timeline> SaveTagAsync(TestStorage storage, Timeline tags, string tagCombination, ActivityTimeInterval time)
        {
            await UpdateReportsAsync(storage);
            var report = await storage.Resolve<IActivityReportDatabase>().GetReportAsync(tags.PublishKey, Ct);
            var saved = await storage.Resolve<TagService>().SaveTagActivityAsync(tags, report, new TagActivity[0], null, tagCombination, null, new[] { time }, Ct);
            return saved.UpdatedTimeline;
        }

        [Fact]
        public async Task ReportUpdate_BringsTimelineActivitiesIntoReport_ReaderReturnsThemWithGroups()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var timeline = await AddActivitiesAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.Application), new[] { "Editor", "Browser" },
                    ("Editor", Time(Day1, 9, 0, 10, 30), true), ("Browser", Time(Day1, 10, 30, 11, 0), true), ("Editor", Time(Day2, 9, 0, 9, 45), true));

                await UpdateReportsAsync(storage);

                var report = await storage.Resolve<IActivityReportDatabase>().GetReportAsync(timeline.PublishKey, Ct);
                Assert.Equal(timeline.GetLastChangeId(), report.SubscriptionPosition);
                var result = await storage.Resolve<IActivityReader>().GetActivitiesAsync(timeline, Day1.DateTime, Day2.DateTime.AddDays(1), false, Ct);
                var activities = result.Activities.Values.OrderBy(a => a.StartTime).Select(a => (result.Groups[a.GroupId.Value].Name, a.StartTime.DateTime, a.EndTime.DateTime)).ToArray();
                Assert.Equal(new[]
                {
                    ("Editor", Day1.DateTime.AddHours(9), Day1.DateTime.AddHours(10.5)),
                    ("Browser", Day1.DateTime.AddHours(10.5), Day1.DateTime.AddHours(11)),
                    ("Editor", Day2.DateTime.AddHours(9), Day2.DateTime.AddHours(9.75))
                }, activities);
            }
        }

        [Fact]
        public async Task ReportUpdateService_StartedWithReportingServices_KeepsReportsCurrent()
        {
            using (var storage = await TestStorage.CreateAsync(register: builder =>
            {
                builder.RegisterType<StartupServiceRegistry>().As<IStartupServiceRegistry>().SingleInstance();
                builder.RegisterType<AutofacServiceLocator>().As<IServiceLocator>();
                builder.RegisterType<StartupServiceController>().SingleInstance();
            }))
            {
                var timeline = await AddActivitiesAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.Application), new[] { "Editor" }, ("Editor", Time(Day1, 9, 0, 10, 0), true));
                storage.Resolve<IStartupServiceRegistry>().AddReportingServices();
                var controller = storage.Resolve<StartupServiceController>();

                Assert.Equal(StartupServiceStartResult.Success, await controller.StartAllServicesAsync(Ct));
                Report report = null;
                for (var i = 0; i < 100 && report == null; i++, await Task.Delay(50))
                    report = await storage.Resolve<IActivityReportDatabase>().GetReportAsync(timeline.PublishKey, Ct);
                await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), Ct);

                Assert.Equal(timeline.GetLastChangeId(), report?.SubscriptionPosition);
            }
        }

        [Fact]
        public async Task GroupReportByTime_TotalsTagsPerDay()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var (tags, _) = await WriteTaggedDaysAsync(storage);

                var result = await storage.Resolve<GroupReportByTimeReports>().GetAsync(
                    new GetGroupReportByTimeQuery(Day1, Day2, null, null, GroupByTime.Day, new[] { "Alpha", "Beta" }, ReportQuery(ReportGroupType.Tag, tags)), Ct);

                var hours = result.ToDictionary(r => r.Key, r => r.ByTimeDetails.Select(d => d.TotalHours).ToArray());
                Assert.Equal(new[] { 1.0, 1.0 }, hours["Alpha"]);
                Assert.Equal(new[] { 1.5, 0.0 }, hours["Beta"]);
            }
        }

        [Fact]
        public async Task TopGroupsAndTopGroupUsers_RankTaggedTime()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var (tags, _) = await WriteTaggedDaysAsync(storage);
                var reportQuery = ReportQuery(ReportGroupType.Tag, tags);

                var topGroups = await storage.Resolve<TopGroupsReports>().GetAsync(new GetTopGroupsQuery(Day1, Day2, null, null, null, reportQuery), Ct);
                Assert.Equal(new[] { ("Alpha", 2.0, 0.5714), ("Beta", 1.5, 0.4286) }, topGroups.Select(g => (g.Key, g.TotalHours, Math.Round(g.HourPercentage, 4))).ToArray());

                var users = await storage.Resolve<TopGroupUsersReports>().GetAsync(new GetTopGroupUsersQuery(Day1, Day1, null, null, GroupByUnit.Users, new[] { "Beta" }, 10, reportQuery), Ct);
                Assert.Equal(("7", 1.5), (users.Single().Id, users.Single().TotalHours));
            }
        }

        [Fact]
        public async Task UntaggedTime_IsActiveComputerUsageWithoutTags()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                await WriteTaggedDaysAsync(storage);

                var result = await storage.Resolve<UntaggedTimeReports>().GetAsync(new GetUntaggedTimeQuery(Day1, Day2, 0, OwnerId), Ct);

                var untagged = result.GetUntaggedActiveIntervalsByDate(0);
                Assert.Equal(Day1, untagged.Single().Date);
                Assert.Equal(new[] { (11.5 * 3600, 12 * 3600.0), (14 * 3600.0, 15 * 3600.0) }, untagged.Single().Intervals.Select(i => ((double)i.Start, (double)i.End)).ToArray());
            }
        }

        [Fact]
        public async Task SaveAndDeleteTagActivity_AddAndRemoveTaggedTime()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var tags = await SaveTagAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.Tag), "Alpha", Time(Day1, 9, 0, 10, 0));
                await UpdateReportsAsync(storage);
                var query = new GetTopGroupsQuery(Day1, Day1, null, null, null, ReportQuery(ReportGroupType.Tag, tags));
                Assert.Equal(1.0, (await storage.Resolve<TopGroupsReports>().GetAsync(query, Ct)).Single().TotalHours);

                var database = storage.Resolve<IActivityReportDatabase>();
                var activity = (await database.GetActivitiesAsync(new[] { tags.PublishKey }, null, null, Ct))[tags.PublishKey].Single();
                var deleted = await storage.Resolve<TagService>().DeleteTagActivityAsync(tags, await database.GetReportAsync(tags.PublishKey, Ct), activity.ActivityId, Ct);
                Assert.Equal(ChangeType.Delete, deleted.AddedChanges.Single().ChangeType);
                await UpdateReportsAsync(storage);

                Assert.Empty(await storage.Resolve<TopGroupsReports>().GetAsync(query, Ct));
                Assert.Empty(await database.GetActivitiesAsync(new[] { tags.PublishKey }, null, null, Ct));
            }
        }

        [Fact]
        public async Task SaveTagActivity_NextToSameTag_MergesIntoOneActivity()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var tags = await SaveTagAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.Tag), "Alpha", Time(Day1, 9, 0, 10, 0));
                await UpdateReportsAsync(storage);
                var database = storage.Resolve<IActivityReportDatabase>();
                var existing = (await database.GetActivitiesAsync(new[] { tags.PublishKey }, null, null, Ct))[tags.PublishKey]
                    .Select(a => new TagActivity(a.ActivityId, Time(Day1, 9, 0, 10, 0), new TagGroupList(a.GroupListId.Value, null, new[] { new TagGroup(0, "Alpha", null, false) }), null, a.CurrentChangeId))
                    .ToArray();

                var saved = await storage.Resolve<TagService>().SaveTagActivityAsync(tags, await database.GetReportAsync(tags.PublishKey, Ct), existing, null, "alpha", null, new[] { Time(Day1, 10, 0, 11, 0) }, Ct);
                await UpdateReportsAsync(storage);

                Assert.Equal((existing[0].ActivityId, Day1.DateTime.AddHours(9), Day1.DateTime.AddHours(11)), (saved.ActivitiesAfterUpdate.Single().ActivityId, saved.ActivitiesAfterUpdate.Single().TimeInterval.StartLocal, saved.ActivitiesAfterUpdate.Single().TimeInterval.EndLocal));
                var stored = (await database.GetActivitiesAsync(new[] { tags.PublishKey }, null, null, Ct))[tags.PublishKey].Single();
                Assert.Equal(Day1.DateTime.AddHours(11), stored.EndTime.DateTime);
            }
        }

        [Fact]
        public async Task SaveTagActivity_WithReportBehindTimeline_Throws()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var tags = await SaveTagAsync(storage, await CreateTimelineAsync(storage, ChangeLogSchemas.Tag), "Alpha", Time(Day1, 9, 0, 10, 0));

                await Assert.ThrowsAsync<InvalidOperationException>(() => storage.Resolve<TagService>().SaveTagActivityAsync(
                    tags, null, new TagActivity[0], null, "Beta", null, new[] { Time(Day1, 11, 0, 12, 0) }, Ct));
            }
        }

        [Fact]
        public async Task ReportsDatabaseAtOlderVersion_IsUpgradedTo_2_4_0_0()
        {
            var dataDir = TestStorage.CreateDataDir();
            var registryTable = new DatabaseRegistryTable(new SQLiteDatabaseRegistryTableProvider());
            using (var storage = await TestStorage.CreateAsync(dataDir, initialize: false))
            {
                var old = new SqlDatabaseUpdater(storage.Resolve<SQLiteDatabaseUpdateProviderFactory>(), new DatabaseVersionTable(), registryTable, null,
                    storage.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString, "ActivityReport", new ISqlDatabaseVersionUpdater[]
                    {
                        new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0), (EntityReportDbScripts.V2_0_0_0 + ActivityReportDbScripts.V2_0_0_0).Replace("{tablePrefix}", "Ar_")),
                        new SQLiteActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_"))
                    });
                Assert.True(await new DatabaseInitializer(new IDatabaseUpdater[] { old }).InitializeAsync(null, Ct));
            }
            using (var connection = new SQLiteConnection($"Data Source={System.IO.Path.Combine(dataDir, "CyveTorReports.db")}"))
            {
                connection.Open();
                new SQLiteCommand("insert into Ar_Group (ReportId, GroupId, ReportGroupType, KeyHash, [Key], Name, CommonId, Other) values (1, 2, 2, 'h', 'Report.doc', 'Report.doc', 1, '{\"groupType\":\"File\"}');" +
                    "insert into Ar_Activity (ReportId, ActivityId, GroupId, StartLocalTime, EndLocalTime) values (1, 3, 2, '2026-03-02 10:15:00', '2026-03-02 12:30:00')", connection).ExecuteNonQuery();
            }

            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                var updater = storage.Resolve<IDatabaseUpdater[]>().First(u => u.DatabaseName == "ActivityReport");
                using (var connection = updater.Provider.OpenConnection())
                    Assert.Equal(new Version(2, 4, 0, 0), new DatabaseVersionTable().GetLatestVersion(connection, registryTable, "ActivityReport").Version);
            }
            using (var connection = new SQLiteConnection($"Data Source={System.IO.Path.Combine(dataDir, "CyveTorReports.db")}"))
            {
                connection.Open();
                Assert.Equal("File", new SQLiteCommand("select GroupType from Ar_Group", connection).ExecuteScalar());
                Assert.Equal(3L, new SQLiteCommand("select count(*) from Ar_ActivityByHour where ActivityId = 3", connection).ExecuteScalar());
            }
        }
    }
}
