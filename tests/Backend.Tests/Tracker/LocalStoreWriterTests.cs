using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.LocalStoreWriting;
using CyveTor.Client.Tracker.Storage.LocalStoreWriting;
using CyveTor.Client.Tracker.Win.EventTracking;
using Oblatix.CyveTor.Shared.Plugins;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Backend.Tests.Tracker
{
    [Collection("Application data folder")]
    public class LocalStoreWriterTests
    {
        private const string Events = @"
{""time"":""2026-03-10T09:00:00+00:00"",""application"":""Excel.exe"",""version"":16,""title"":""Budget.xlsx - Excel""}
{""time"":""2026-03-10T09:30:00+00:00"",""application"":""Revu.exe"",""version"":20,""title"":""Plan A - Bluebeam Revu x64""}
{""time"":""2026-03-10T10:00:00+00:00"",""usage"":""Away""}
{""time"":""2026-03-10T10:15:00+00:00"",""application"":""Excel.exe"",""version"":16,""title"":""Budget.xlsx - Excel""}
{""time"":""2026-03-10T10:45:00+00:00"",""usage"":""SessionLocked""}
";

        /// <summary>
        /// "group: start-end" of every activity, by timeline schema, read back from storage.
        /// </summary>
        private static async Task<Dictionary<string, string[]>> ReadTimelinesAsync(ITimelineService timelineService)
        {
            var result = new Dictionary<string, string[]>();
            foreach (var timeline in await timelineService.GetTimelinesAsync(CancellationToken.None))
            {
                var changes = (await timelineService.GetNewChangesAsync(timeline.TimelineKey, null, 1000, CancellationToken.None)).Changes
                    .GroupBy(c => c.EntityId).Select(g => g.Last()).ToArray();
                var groups = changes.Where(c => c.EntityType == EntityTypes.Group).ToDictionary(c => c.EntityId, c => c.NewValues.GetValue<string>("name"));
                result[timeline.Schema.Type.Name] = changes.Where(c => c.EntityType == EntityTypes.Activity)
                    .Select(c => $"{groups[c.NewValues.GetValue<int>("groupId")]}: {ActivityTimeInterval.Get(c.NewValues).StartUtc:HH:mm}-{ActivityTimeInterval.Get(c.NewValues).EndUtc:HH:mm}")
                    .OrderBy(a => a).ToArray();
            }
            return result;
        }

        [Fact]
        public async Task TrackedEventsBecomeActivitiesOfThisDevicesTimelines()
        {
            var tracker = new HandedEventTracker();
            using (var storage = await TestStorage.CreateAsync(register: b =>
            {
                b.RegisterModule<LocalStoreWritingModule>();
                b.RegisterInstance(tracker).As<IEventTracker>();
            }))
            {
                BluebeamRevuDocumentTests.WriteRecentFiles("/projects/site", "Plan A.pdf");
                new PluginLoader(storage.Container).LoadPlugins(new[] { typeof(global::Plugins.BluebeamRevu.PluginRegistrator).Assembly });
                var writer = storage.Resolve<ILocalStoreWriter>();
                var commits = new List<LocalStoreCommit>();
                writer.ObserveCommits().Subscribe(commits.Add);
                tracker.HandLines(new StringReader(Events));
                writer.Start(true);

                await writer.FlushAsync(CancellationToken.None);

                var timelines = await ReadTimelinesAsync(storage.Resolve<ITimelineService>());
                Assert.Equal(new[] { "Active: 09:00-10:00", "Active: 10:15-10:45", "Away: 10:00-10:15" }, timelines[ChangeLogSchemas.ComputerUsage.Type.Name]);
                Assert.Equal(new[] { "Excel: 09:00-09:30", "Excel: 10:15-10:45", "Revu: 09:30-10:00" }, timelines[ChangeLogSchemas.Application.Type.Name]);
                Assert.Equal(new[] { "Plan A.pdf: 09:30-10:00" }, timelines[ChangeLogSchemas.Document.Type.Name]);
                Assert.Equal(3, commits.Count);
                Assert.Equal(7, commits.Sum(c => c.CreatedAndModifiedActivities.Length));

                tracker.HandLines(new StringReader(Events));
                await writer.FlushAsync(CancellationToken.None);

                Assert.Equal(timelines, await ReadTimelinesAsync(storage.Resolve<ITimelineService>()));
                Assert.Equal(3, commits.Count);
                await writer.StopAsync(CancellationToken.None);
            }
        }
    }
}
