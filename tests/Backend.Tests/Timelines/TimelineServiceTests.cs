using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Backend.Tests.Timelines
{
    public class TimelineServiceTests
    {
        private const string Key = "apps-1";
        private static readonly CancellationToken Ct = CancellationToken.None;
        private static readonly SystemEnvironment MasterEnv = new SystemEnvironment { EnvironmentId = "env-master", DeviceName = "Master" };
        private static readonly SystemEnvironment ReplicaEnv = new SystemEnvironment { EnvironmentId = "env-replica", DeviceName = "Replica" };

        private static EntityValues Values(params object[] keysAndValues)
        {
            return new EntityValues(Enumerable.Range(0, keysAndValues.Length / 2).Select(i => new KeyValuePair<string, object>((string)keysAndValues[2 * i], keysAndValues[2 * i + 1])));
        }

        /// <summary>
        /// Folder 1 "Office", group 2 "word.exe" in it, and an activity 3 of the group.
        /// </summary>
        private static async Task<Timeline> CreateMasterAsync(ITimelineService service)
        {
            var timeline = await service.CreateTimelineAsync(CreateTimeline.ClientMaster(Key, 1, "Apps", ChangeLogSchemas.Application, null, MasterEnv), Ct);
            var id1 = RandomSequence.CreateNew();
            var id2 = id1.Next();
            var id3 = id2.Next();
            var time = ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.FromHours(1)), new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.FromHours(1)));
            return await service.AddChangesAsync(timeline, new[]
            {
                Change.CreateNew(id1, EntityTypes.Folder, 1, Values("key", "Office", "name", "Office")),
                Change.CreateNew(id2, EntityTypes.Group, 2, Values("key", "word.exe", "name", "Word", "folderId", 1)),
                Change.CreateNew(id3, EntityTypes.Activity, 3, EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("groupId", 2), time.CreateFieldValue()))
            }, null, MasterEnv, true, Ct);
        }

        [Fact]
        public async Task MasterKeepsChangesAndFindsGroupByKey()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var service = storage.Resolve<ITimelineService>();
                var timeline = await CreateMasterAsync(service);
                var ids = (await service.GetChangesAsync(Key, 1, 3, 10, Ct)).Changes.Select(c => c.ChangeId).ToArray();

                Assert.Equal(3, ids.Length);
                Assert.Equal(ids.Skip(1), (await service.GetNewPublicChangesAsync(Key, ids[0], 10, Ct)).Changes.Select(c => c.ChangeId));
                Assert.Equal(ids[2], (await service.GetTimelineAsync(Key, Ct)).PublicChangeLog.CommitedRange.To);
                Assert.Equal(2, await service.GetEntityIdByEntityKeyAsync(Key, EntityTypes.Group, "word.exe", Ct));
                Assert.Equal(new DateTime(2026, 1, 5, 9, 0, 0), ActivityTimeInterval.Get((await service.GetChangesAsync(Key, 3, 3, 1, Ct)).Changes[0].NewValues).StartLocal);
            }
        }

        [Fact]
        public async Task GroupServiceRenamesAndMovesGroup()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var service = storage.Resolve<ITimelineService>();
                var timeline = await CreateMasterAsync(service);
                var last = timeline.GetLastChangeId();
                timeline = await service.AddChangesAsync(timeline, new[] { Change.CreateNew(last.Next(), EntityTypes.Folder, 4, Values("key", "Tools", "name", "Tools")) }, null, MasterEnv, true, Ct);
                var groupService = storage.Resolve<GroupService>();

                await groupService.RenameGroupAsync(timeline, new[] { 2 }, "Writer", Ct);
                var result = await groupService.ChangeGroupFolderAsync(await service.GetTimelineAsync(Key, Ct), new[] { 2 }, 4, Ct);

                Assert.Equal(TimelineEntityUpdateResult.Success, result);
                var changes = (await service.GetNewPublicChangesAsync(Key, timeline.GetLastChangeId(), 10, Ct)).Changes;
                Assert.Equal(2, changes.Length);
                Assert.Equal(new[] { "Word", "Writer" }, new[] { changes[0].OldValues.GetValue<string>("name"), changes[0].NewValues.GetValue<string>("name") });
                Assert.Equal(new[] { 1, 4 }, new[] { changes[1].OldValues.GetValue<int>("folderId"), changes[1].NewValues.GetValue<int>("folderId") });
                Assert.Equal("word.exe", changes[1].NewValues.GetValue<string>("key"));
            }
        }

        [Fact]
        public async Task WriteFromTimelineOneSaveBehindIsRefused()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var service = storage.Resolve<ITimelineService>();
                var stale = await CreateMasterAsync(service);
                var next = stale.GetLastChangeId().Next();
                await service.AddChangesAsync(stale, new[] { Change.CreateNew(next, EntityTypes.Folder, 4, Values("key", "Tools", "name", "Tools")) }, null, MasterEnv, true, Ct);

                await Assert.ThrowsAsync<DBConcurrencyException>(() => service.AddChangesAsync(stale, new[] { Change.CreateNew(next, EntityTypes.Folder, 5, Values("key", "Home", "name", "Home")) }, null, MasterEnv, true, Ct));
                Assert.Equal(TimelineEntityUpdateResult.MergeRequired, await storage.Resolve<GroupService>().ChangeGroupColorAsync(stale, new[] { 2 }, "red", Ct));
                var changes = (await service.GetChangesAsync(Key, 1, 10, 10, Ct)).Changes;
                Assert.Equal(Tuple.Create(4, "Tools"), Tuple.Create(changes.Length, changes[3].NewValues.GetValue<string>("name")));
            }
        }

        [Fact]
        public async Task ReplicaImportsPublicChangesAndRefusesStaleChangeId()
        {
            using (var master = await TestStorage.CreateAsync())
            using (var replicaStorage = await TestStorage.CreateAsync())
            {
                var masterService = master.Resolve<ITimelineService>();
                var masterTimeline = await CreateMasterAsync(masterService);
                var replicaService = replicaStorage.Resolve<ITimelineService>();
                var replica = await replicaService.CreateTimelineAsync(CreateTimeline.Replica(Key, MasterEnv, 1, "Apps", ChangeLogSchemas.Application, null, ReplicaEnv), Ct);

                var publicChanges = await masterService.GetNewPublicChangesAsync(Key, null, 100, Ct);
                replica = await replicaService.ImportPublicChangesAsync(replica, publicChanges.Changes, null, null, Ct);

                Assert.Equal(masterTimeline.PublishKey, replica.PublishKey);
                Assert.Equal(masterTimeline.GetLastChangeId(), replica.PublicChangeLog.CommitedRange.To);
                Assert.Equal(2, await replicaService.GetEntityIdByEntityKeyAsync(Key, EntityTypes.Group, "word.exe", Ct));
                await Assert.ThrowsAsync<DBConcurrencyException>(() => replicaService.GetNewPublicChangesAsync(Key, new RandomSequence(2, 1), 10, Ct));
                await Assert.ThrowsAnyAsync<InvalidOperationException>(() => replicaService.ImportPublicChangesAsync(replica, publicChanges.Changes, null, null, Ct));
            }
        }

        [Fact]
        public async Task PrivateChangesAreRebasedOntoNewPublicChanges()
        {
            using (var master = await TestStorage.CreateAsync())
            using (var replicaStorage = await TestStorage.CreateAsync())
            {
                var masterService = master.Resolve<ITimelineService>();
                var masterTimeline = await CreateMasterAsync(masterService);
                var replicaService = replicaStorage.Resolve<ITimelineService>();
                var replica = await replicaService.CreateTimelineAsync(CreateTimeline.Replica(Key, MasterEnv, 1, "Apps", ChangeLogSchemas.Application, null, ReplicaEnv), Ct);
                replica = await replicaService.ImportPublicChangesAsync(replica, (await masterService.GetNewPublicChangesAsync(Key, null, 100, Ct)).Changes, null, null, Ct);
                var group = (await replicaService.GetChangesAsync(Key, 2, 2, 1, Ct)).Changes[0];

                // The replica renames the group and adds one; meanwhile the master colors the group
                // and adds another group under the entity id the replica used.
                var id = replica.GetLastChangeId();
                replica = await replicaService.AddChangesAsync(replica, new[]
                {
                    group.CreateUpdate(id = id.Next(), group.NewValues.AddOrReplaceWith(Values("name", "Writer"))),
                    Change.CreateNew(id = id.Next(), EntityTypes.Group, 4, Values("key", "excel.exe", "name", "Excel"))
                }, null, ReplicaEnv, false, Ct);
                id = masterTimeline.GetLastChangeId();
                var masterChanges = new[]
                {
                    group.CreateUpdate(id = id.Next(), group.NewValues.AddOrReplaceWith(Values("color", "red"))),
                    Change.CreateNew(id = id.Next(), EntityTypes.Group, 4, Values("key", "notepad.exe", "name", "Notepad"))
                };
                replica = await replicaService.ImportPublicChangesAsync(replica, masterChanges, null, null, Ct);
                Assert.True(await replicaService.IsPrivateChangeLogRebaseRecommendedAsync(replica, Ct));

                var rebased = await replicaService.RebasePrivateChangeLogAsync(replica, Ct);

                Assert.False(await replicaService.IsPrivateChangeLogRebaseRecommendedAsync(rebased, Ct));
                Assert.Equal(id, rebased.PrivateChangeLog.ContinuesFrom);
                var range = rebased.PrivateChangeLog.CommitedRange;
                var merged = (await replicaService.GetChangesAsync(Key, range.From.Sequence, range.To.Sequence, 10, Ct)).Changes;
                Assert.Equal(new[] { "Writer", "red" }, new[] { merged[0].NewValues.GetValue<string>("name"), merged[0].NewValues.GetValue<string>("color") });
                Assert.Equal(Tuple.Create(ChangeType.Create, 5), Tuple.Create(merged[1].ChangeType, merged[1].EntityId));
                Assert.Equal(5, await replicaService.GetEntityIdByEntityKeyAsync(Key, EntityTypes.Group, "excel.exe", Ct));

                // No subscription reads the replaced private log, so it goes with the garbage.
                Assert.Single(rebased.UndoChangeLogs);
                await replicaService.CollectGarbageAsync(TimeSpan.Zero, 100, Ct);
                Assert.Empty((await replicaService.GetTimelineAsync(Key, Ct)).UndoChangeLogs);
                Assert.DoesNotContain(replica.PrivateChangeLogKey, await replicaStorage.Resolve<ITimelineDatabase>().GetChangeLogKeysAsync(Ct));
            }
        }

        [Fact]
        public async Task AcceptedPrivateChangesLeaveThePrivateLog()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var service = storage.Resolve<ITimelineService>();
                var replica = await service.CreateTimelineAsync(CreateTimeline.Replica(Key, MasterEnv, 1, "Apps", ChangeLogSchemas.Application, null, ReplicaEnv), Ct);
                var id1 = RandomSequence.CreateNew();
                var id2 = id1.Next();
                replica = await service.AddChangesAsync(replica, new[]
                {
                    Change.CreateNew(id1, EntityTypes.Folder, 1, Values("key", "Office", "name", "Office")),
                    Change.CreateNew(id2, EntityTypes.Folder, 2, Values("key", "Home", "name", "Home"))
                }, null, ReplicaEnv, false, Ct);

                var privateChanges = await service.PrepareAndGetPrivateChangesAsync(replica, 10, Ct);
                Assert.Equal(2, (await service.GetChangesAsync(Key, 1, 2, 10, Ct)).Changes.Length);
                replica = await service.ImportPublicChangesAsync(privateChanges.Timeline, privateChanges.Changes.Take(1), null, null, Ct);
                Assert.Equal(id2, replica.PrivateChangeLog.CommitedRange.From);
                replica = await service.ImportPublicChangesAsync(replica, privateChanges.Changes.Skip(1), null, null, Ct);

                Assert.Null(replica.PrivateChangeLog.CommitedRange);
                Assert.Equal(2, (await service.GetNewChangesAsync(Key, null, 10, Ct)).Changes.Length);
            }
        }

        [Fact]
        public async Task GarbageCollectionRemovesUnusedAndKeepsUsed()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var service = storage.Resolve<ITimelineService>();
                var timeline = await CreateMasterAsync(service);
                await service.CreateTimelineAsync(CreateTimeline.ClientMaster("docs-1", 1, "Docs", ChangeLogSchemas.Document, null, MasterEnv), Ct);
                await service.CreateTimelineAsync(CreateTimeline.ClientMaster("gone-1", 1, "Gone", ChangeLogSchemas.Document, null, ReplicaEnv), Ct);
                await service.DeleteTimelineAsync("gone-1", "test", ReplicaEnv, Ct);
                var timelineDatabase = storage.Resolve<ITimelineDatabase>();
                await timelineDatabase.SaveChangeLogAsync(ChangeLog.CreateEmpty("orphan"), null, Ct);
                await Task.Delay(50);

                await service.CollectGarbageAsync(TimeSpan.FromMilliseconds(1), 2, Ct);

                var environmentIds = (await storage.Resolve<TimelineEnvironmentDatabase>().GetAllAsync(Ct)).Select(e => e.Environment.EnvironmentId);
                Assert.Equal(new[] { MasterEnv.EnvironmentId }, environmentIds);
                Assert.Equal(new[] { "gone-1", "gone-1" }, (await service.GetTimelineHistoryAsync(Ct)).Select(h => h.TimelineKey));
                var changeLogKeys = await timelineDatabase.GetChangeLogKeysAsync(Ct);
                Assert.DoesNotContain("orphan", changeLogKeys);
                Assert.Contains(timeline.PublicChangeLogKey, changeLogKeys);
                Assert.Equal(3, (await service.GetChangesAsync(Key, 1, 3, 10, Ct)).Changes.Length);
            }
        }
    }
}
