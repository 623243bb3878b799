using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using CyveTor.Storage.ChangeLogs;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Entities;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Constructor, fields, the ITimelineService members whose bodies the other pieces hold under
    /// other names, and the helpers they share.
    /// </summary>
    public partial class TimelineService : ITimelineService
    {
        private const int MergeBatchSize = 1000;

        private readonly ITimelineDatabase _timelineDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly ITimelineIndexService _timelineIndexService;
        private readonly IChangeLogEntityKeyIndexReader _changeLogEntityKeyIndex;
        private readonly IChangeLogEntityChangeByEntityIdIndexReader _changeLogEntityChangeByEntityIdIndex;
        private readonly IChangeLogEntityChangeByEntityTypeAndIdIndexReader _changeLogEntityChangeByEntityTypeAndIdIndex;
        private readonly Subject<TimelineSavedEvent> _timelineChangesSavedEventSubject = new Subject<TimelineSavedEvent>();
        private readonly WriteLock _lock = new WriteLock();

        public TimelineService(
            ITimelineDatabase timelineDatabase,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            ITimelineIndexService timelineIndexService,
            IChangeLogEntityKeyIndexReader changeLogEntityKeyIndex,
            IChangeLogEntityChangeByEntityIdIndexReader changeLogEntityChangeByEntityIdIndex,
            IChangeLogEntityChangeByEntityTypeAndIdIndexReader changeLogEntityChangeByEntityTypeAndIdIndex)
        {
            _timelineDatabase = timelineDatabase;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineIndexService = timelineIndexService;
            _changeLogEntityKeyIndex = changeLogEntityKeyIndex;
            _changeLogEntityChangeByEntityIdIndex = changeLogEntityChangeByEntityIdIndex;
            _changeLogEntityChangeByEntityTypeAndIdIndex = changeLogEntityChangeByEntityTypeAndIdIndex;
        }

        public IObservable<TimelineSavedEvent> TimelineSaved => _timelineChangesSavedEventSubject;

        public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken)
        {
            if (await _timelineDatabase.GetTimelineAsync(createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false) != null)
                throw new InvalidOperationException("Timeline already exists: " + createTimeline.TimelineKey);

            // The publish key comes from the timeline key alone, so a master and its replicas
            // share it.
            var publishKey = HashHelper.GetHashAsBase32String(createTimeline.TimelineKey);
            var publicChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());
            var timeline = createTimeline.CreatePrivateChangeLog
                ? Timeline.CreateReplica(createTimeline.TimelineKey, publishKey, createTimeline.HomeEnvironment.EnvironmentId,
                    createTimeline.OwnerId, createTimeline.Name, createTimeline.Schema, publicChangeLog,
                    ChangeLog.CreateEmpty(CreateChangeLogKey()), createTimeline.CreatedFromEnvironment, createTimeline.Properties)
                : Timeline.CreateMaster(createTimeline.TimelineKey, publishKey, createTimeline.SingleInstanceKey,
                    createTimeline.HomeEnvironment.EnvironmentId, createTimeline.OwnerId, createTimeline.Name, createTimeline.Schema,
                    publicChangeLog, createTimeline.UpdateProtocol, createTimeline.CreatedFromEnvironment, createTimeline.Properties);
            timeline = timeline.SetDeviceUpdateState(createTimeline.DeviceUpdateState);

            var sortedChanges = (createTimeline.Changes ?? Enumerable.Empty<Change>()).OrderBy(c => c.ChangeId.Sequence).ToArray();
            Dictionary<string, Change[]> changeLogChanges;
            EntitySourceMapEntry[] entitySourceMapCreates;
            EntitySourceMapEntry[] entitySourceMapUpdates;
            timeline = AddChanges(timeline, sortedChanges, createTimeline.SourceIdMap, out changeLogChanges, out entitySourceMapCreates, out entitySourceMapUpdates);

            await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(createTimeline.HomeEnvironment, cancellationToken).ConfigureAwait(false);
            await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(createTimeline.CreatedFromEnvironment, cancellationToken).ConfigureAwait(false);

            var timelineAfterSave = await SaveTimelineAsync(null, timeline, changeLogChanges,
                CreateHistoryEntry(timeline, nameof(TimelineCreated), createTimeline.CreatedFromEnvironment),
                cancellationToken, entitySourceMapCreates, entitySourceMapUpdates).ConfigureAwait(false);
            _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(null, timelineAfterSave, sortedChanges, null));
            return timelineAfterSave;
        }

        /// <summary>
        /// The private log is joined onto the public one, which then holds every change, and the
        /// undo logs are dropped.
        /// </summary>
        public async Task<Timeline> ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineForUpdateAsync(timelineKey, timestamp, cancellationToken).ConfigureAwait(false);
            if (timeline.PrivateChangeLog == null)
                return timeline;
            if (!Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To) && timeline.PrivateChangeLog.CommitedRange != null)
                timeline = (await PreparePrivateChangesAsync(timeline, 0, cancellationToken).ConfigureAwait(false)).Timeline;

            var publicChangeLog = timeline.PrivateChangeLog.CommitedRange == null
                ? timeline.PublicChangeLog
                : await MergeChangeLogsAsync(timeline.PublicChangeLog, timeline.PrivateChangeLog, cancellationToken).ConfigureAwait(false);
            var newTimeline = Timeline.CreateFromValues(timeline.TimelineKey, timeline.PublishKey, timeline.SingleInstanceKey,
                timeline.EnvironmentId, timeline.OwnerId, timeline.Name, timeline.Schema, publicChangeLog.UnlockChangeLog(), null,
                new ChangeLog[0], ReadOnlyDictionary<string, DateTime>.Empty, timeline.DeviceUpdateState, timeline.UpdateProtocol,
                timeline.LastUpdate, timeline.Properties, timeline.Timestamp);
            return await SaveAndPublishAsync(timeline, newTimeline, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Timeline> ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineForUpdateAsync(timelineKey, timestamp, cancellationToken).ConfigureAwait(false);
            if (timeline.PrivateChangeLog != null)
                return timeline;
            return await SaveAndPublishAsync(timeline, timeline.SetPrivateChangeLog(ChangeLog.CreateEmpty(CreateChangeLogKey())), cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            dynamic details = new ExpandoObject();
            details.reason = reason;
            await _timelineDatabase.DeleteTimelineAsync(timelineKey, timeline.Timestamp,
                CreateHistoryEntry(timeline, nameof(TimelineDeleted), environment, details), cancellationToken).ConfigureAwait(false);
            _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, null));
        }

        public Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, SystemEnvironment environment, bool isSystemEnvironmentHome, CancellationToken cancellationToken)
        {
            return ApplyActivityUpdateAsync(timeline, null, null, changes, propertyUpdates, environment, isSystemEnvironmentHome, cancellationToken);
        }

        /// <summary>
        /// Legacy changes come from the device that tracks the timeline, which is its home.
        /// </summary>
        public Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, DeviceUpdateState deviceUpdateState, IDictionary<int, string> sourceIdMap, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            return ApplyActivityUpdateAsync(timeline, deviceUpdateState, sourceIdMap, changes, propertyUpdates, environment, true, cancellationToken);
        }

        public Task<Timeline> ImportPublicChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            return ApplyPublicChangeLogUpdateAsync(timeline, changes, publicChangeLogLockKey, propertyUpdates, cancellationToken);
        }

        public Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken)
        {
            return PreparePrivateChangesAsync(timeline, maxChangeCount, cancellationToken);
        }

        public Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return LoadPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
        }

        /// <summary>
        /// Changes after afterChangeId as the timeline reads now. A position inside an undo log
        /// first gets the undo changes back to where that log began.
        /// </summary>
        public async Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            var lastChangeId = timeline.GetLastChangeId();
            if (afterChangeId != null)
            {
                var changeLog = await FindChangeLogWithChangeIdAsync(timeline, afterChangeId, cancellationToken).ConfigureAwait(false);
                if (changeLog == null)
                    throw new DBConcurrencyException("Timeline does not contain change.");
                if (timeline.UndoChangeLogs.Any(cl => cl.ChangeLogKey == changeLog.ChangeLogKey))
                {
                    var undoChanges = await GetChanges(changeLog, true, afterChangeId, null, maxChangeCount, cancellationToken).ConfigureAwait(false);
                    if (undoChanges.Length > 0)
                        return new TimelineChanges(timeline, undoChanges);
                    afterChangeId = changeLog.ContinuesFrom;
                }
            }
            if (lastChangeId == null || lastChangeId.Equals(afterChangeId))
                return new TimelineChanges(timeline, new Change[0]);
            return await GetChangesInRange(timelineKey, afterChangeId == null ? 0 : afterChangeId.Sequence + 1, lastChangeId.Sequence, maxChangeCount, cancellationToken).ConfigureAwait(false);
        }

        public Task<bool> TimelineContainsChangeAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            return TimelineContainsChange(timelineKey, changeId, cancellationToken);
        }

        public Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(string timelineKey, string entityType, IEnumerable<string> sourceIds, CancellationToken cancellationToken)
        {
            return GetSourceIdsMappedToLastMergedChangesAsync(timelineKey, entityType, sourceIds, cancellationToken);
        }

        public Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriptionName, CancellationToken cancellationToken)
        {
            return GetTimelineSubscriptions(subscriptionName, cancellationToken);
        }

        public Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetSubscriptionAsync(subscriptionName, timelinePublishKey, cancellationToken);
        }

        public Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return CreateTimelinesSubscription(subscriptionName, timelineKey, timelinePublishKey, cancellationToken);
        }

        public Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return SetTimelineSubscriptionPosition(subscriptionKey, newPosition, timestamp, cancellationToken);
        }

        public Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return DeleteTimelineSubscription(subscriptionKey, timestamp, cancellationToken);
        }

        public Task<Timeline> UnlockPublicChangeLogIfLocked(string timelineKey, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            return WithTimelineAndRetryLoopAsync(timelineKey, publicChangeLogLockKey, cancellationToken);
        }

        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken);
        }

        public Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken);
        }

        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelinesAsync(cancellationToken);
        }

        public Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineKeysAsync(cancellationToken);
        }

        /// <summary>
        /// Drops the undo logs no subscription of the timeline still reads from, then deletes
        /// every stored change log that no timeline refers to.
        /// </summary>
        public async Task DeleteUnusedChangeLogsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            if (timeline.UndoChangeLogs.Length > 0)
            {
                var positions = (await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false))
                    .Where(s => s.TimelineKey == timelineKey && s.SubscriptionPosition != null)
                    .Select(s => s.SubscriptionPosition)
                    .ToArray();
                var usedUndoChangeLogs = new List<ChangeLog>();
                foreach (var undoChangeLog in timeline.UndoChangeLogs)
                {
                    foreach (var position in positions)
                    {
                        if (await ChangeLogContainsChangeAsync(undoChangeLog, position, true, cancellationToken).ConfigureAwait(false))
                        {
                            usedUndoChangeLogs.Add(undoChangeLog);
                            break;
                        }
                    }
                }
                if (usedUndoChangeLogs.Count != timeline.UndoChangeLogs.Length)
                    await SaveAndPublishAsync(timeline, timeline.SetUndoChangeLogs(usedUndoChangeLogs), cancellationToken).ConfigureAwait(false);
            }

            var usedChangeLogKeys = new HashSet<string>((await GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .SelectMany(t => new[] { t.PublicChangeLogKey, t.PrivateChangeLogKey }.Concat(t.UndoChangeLogs.Select(cl => cl.ChangeLogKey)))
                .Where(k => k != null));
            foreach (var changeLogKey in await _timelineDatabase.GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false))
            {
                if (usedChangeLogKeys.Contains(changeLogKey))
                    continue;
                var changeLog = await _timelineDatabase.GetChangeLogAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
                if (changeLog != null)
                    await _timelineDatabase.DeleteChangeLogAsync(changeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            return GetChangeByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken);
        }

        public Task<TimelineChanges> GetChangesAsync(string timelineKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            return GetChangesInRange(timelineKey, fromSequence, toSequence, maxChangeCount, cancellationToken);
        }

        public Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            return GetEntityKeysAsync(timelineKey, entityType, entityIds, cancellationToken);
        }

        public Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string homeEnvironmentId, CancellationToken cancellationToken)
        {
            return SaveAndPublishAsync(timeline, timeline.SetEnvironmentId(homeEnvironmentId), cancellationToken);
        }

        public Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineHistoryAsync(cancellationToken);
        }

        public async Task CollectGarbageAsync(TimeSpan maxTimelineEnvironmentAge, int maxTimelineHistoryKeepCount, CancellationToken cancellationToken)
        {
            var timelines = await GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            await RemoveOldTimelineEnvironmentsAsync(timelines, timelineEnvironments, maxTimelineEnvironmentAge, cancellationToken).ConfigureAwait(false);
            await _timelineDatabase.DeleteOldTimelineHistoryEntriesAsync(maxTimelineHistoryKeepCount, cancellationToken).ConfigureAwait(false);
            foreach (var timeline in timelines)
                await DeleteUnusedChangeLogsAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
            await _timelineIndexService.CollectIndexGarbageAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Recommended when the private log holds changes made on a public state that is no
        /// longer the public tip.
        /// </summary>
        public Task<bool> IsPrivateChangeLogRebaseRecommendedAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            return Task.FromResult(timeline.PrivateChangeLog?.CommitedRange != null &&
                                   !Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To));
        }

        public async Task<Timeline> RebasePrivateChangeLogAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            return (await PreparePrivateChangesAsync(timeline, 0, cancellationToken).ConfigureAwait(false)).Timeline;
        }

        public Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken)
        {
            return SaveAndPublishAsync(timeline, ApplyPropertyUpdates(timeline, propertyUpdates), cancellationToken);
        }

        // Helpers shared by the pieces

        private static string CreateChangeLogKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static void AssertTimelineExists(string timelineKey, Timeline timeline)
        {
            if (timeline == null)
                throw new TimelineNotFoundException(timelineKey);
        }

        private static void AssertPublicChangeLogLockKey(Timeline timeline, string publicChangeLogLockKey)
        {
            var lockKey = timeline.PublicChangeLog.ChangeLogLockKey;
            if (lockKey != null && lockKey != publicChangeLogLockKey)
                throw new DBConcurrencyException("Public change log is locked by another update.");
        }

        private static Timeline ApplyPropertyUpdates(Timeline timeline, TimelinePropertyUpdates propertyUpdates)
        {
            return propertyUpdates == null ? timeline : propertyUpdates.ApplyTo(timeline);
        }

        private static TimelineHistoryEntry CreateHistoryEntry(Timeline timeline, string eventType, SystemEnvironment environment, ExpandoObject eventDetails = null)
        {
            return new TimelineHistoryEntry(0, timeline.TimelineKey, timeline.PublishKey, eventType, eventDetails, environment, DateTime.UtcNow);
        }

        private async Task<Timeline> GetTimelineForUpdateAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            if (!Equals(timeline.Timestamp, timestamp))
                throw new DBConcurrencyException("Timeline was changed: " + timelineKey);
            return timeline;
        }

        private Task<Timeline> SaveTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline, IDictionary<string, Change[]> changesToAddByChangeLogKey,
            TimelineHistoryEntry timelineHistoryEntry = null, CancellationToken cancellationToken = default(CancellationToken),
            EntitySourceMapEntry[] entitySourceMapCreates = null, EntitySourceMapEntry[] entitySourceMapUpdates = null)
        {
            return _timelineDatabase.SaveTimelineAsync(currentTimeline, updatedTimeline,
                changesToAddByChangeLogKey ?? new Dictionary<string, Change[]>(),
                entitySourceMapCreates ?? new EntitySourceMapEntry[0],
                entitySourceMapUpdates ?? new EntitySourceMapEntry[0],
                timelineHistoryEntry, cancellationToken);
        }

        private async Task<Timeline> SaveAndPublishAsync(Timeline currentTimeline, Timeline updatedTimeline, CancellationToken cancellationToken)
        {
            if (ReferenceEquals(currentTimeline, updatedTimeline))
                return currentTimeline;
            var timelineAfterSave = await SaveTimelineAsync(currentTimeline, updatedTimeline, null, null, cancellationToken).ConfigureAwait(false);
            _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(currentTimeline, timelineAfterSave));
            return timelineAfterSave;
        }

        /// <summary>
        /// New changes go to the private log when the timeline has one, else to the public log;
        /// a private log's first changes continue from the public tip. With a source id map,
        /// each mapped entity gets a source map entry pointing at its latest change.
        /// </summary>
        private static Timeline AddChanges(Timeline timeline, Change[] changes, IDictionary<int, string> sourceIdMap,
            out Dictionary<string, Change[]> changeLogChanges, out EntitySourceMapEntry[] entitySourceMapCreates, out EntitySourceMapEntry[] entitySourceMapUpdates)
        {
            changeLogChanges = new Dictionary<string, Change[]>();
            entitySourceMapCreates = new EntitySourceMapEntry[0];
            entitySourceMapUpdates = new EntitySourceMapEntry[0];
            if (changes.Length == 0)
                return timeline;

            var lastChangeId = timeline.GetLastChangeId();
            if (lastChangeId != null && changes[0].ChangeId.Sequence <= lastChangeId.Sequence)
                throw new DBConcurrencyException($"Change '{changes[0].ChangeId}' does not follow the last change '{lastChangeId}'.");

            if (timeline.PrivateChangeLog != null)
            {
                var privateChangeLog = timeline.PrivateChangeLog;
                privateChangeLog = privateChangeLog.CommitedRange == null
                    ? privateChangeLog.AddChanges(changes, privateChangeLog.ContinuesFrom ?? timeline.PublicChangeLog.CommitedRange?.To, Math.Max(privateChangeLog.EntityId, timeline.PublicChangeLog.EntityId))
                    : privateChangeLog.AddChanges(changes);
                timeline = timeline.SetPrivateChangeLog(privateChangeLog);
            }
            else
            {
                timeline = timeline.SetPublicChangeLog(timeline.PublicChangeLog.AddChanges(changes));
            }
            changeLogChanges.Add(timeline.PrivateChangeLogKey ?? timeline.PublicChangeLogKey, changes);

            if (sourceIdMap != null)
            {
                var latestChanges = changes
                    .Where(c => sourceIdMap.ContainsKey(c.EntityId))
                    .GroupBy(c => c.EntityId)
                    .Select(g => g.Last())
                    .ToArray();
                var createdEntityIds = new HashSet<int>(changes.Where(c => c.ChangeType == ChangeType.Create).Select(c => c.EntityId));
                entitySourceMapCreates = latestChanges.Where(c => createdEntityIds.Contains(c.EntityId)).Select(c => CreateEntitySourceMapEntry(c, sourceIdMap)).ToArray();
                entitySourceMapUpdates = latestChanges.Where(c => !createdEntityIds.Contains(c.EntityId)).Select(c => CreateEntitySourceMapEntry(c, sourceIdMap)).ToArray();
            }
            return timeline;
        }

        private static EntitySourceMapEntry CreateEntitySourceMapEntry(Change change, IDictionary<int, string> sourceIdMap)
        {
            return new EntitySourceMapEntry(EntitySourceIdMapEntityTypes.GetEntityTypeId(change.EntityType), sourceIdMap[change.EntityId], change.EntityId, change.ChangeId.Sequence);
        }

        /// <summary>
        /// The log holding changeId: private first, then public, then the undo logs.
        /// </summary>
        private async Task<ChangeLog> FindChangeLogWithChangeIdAsync(Timeline timeline, RandomSequence changeId, CancellationToken cancellationToken)
        {
            if (timeline.PrivateChangeLog?.CommitedRange != null &&
                await ChangeLogContainsChangeAsync(timeline.PrivateChangeLog, changeId, false, cancellationToken).ConfigureAwait(false))
                return timeline.PrivateChangeLog;
            if (timeline.PublicChangeLog.CommitedRange != null &&
                await ChangeLogContainsChangeAsync(timeline.PublicChangeLog, changeId, false, cancellationToken).ConfigureAwait(false))
                return timeline.PublicChangeLog;
            foreach (var undoChangeLog in timeline.UndoChangeLogs.Where(cl => cl.CommitedRange != null))
            {
                if (await ChangeLogContainsChangeAsync(undoChangeLog, changeId, true, cancellationToken).ConfigureAwait(false))
                    return undoChangeLog;
            }
            return null;
        }

        private static void AssertChangeQueryValid(ChangeLog changeLog, bool isUndoChangeLog, RandomSequence afterChangeId, RandomSequence toChangeId)
        {
            if (changeLog?.CommitedRange == null)
                throw new DBConcurrencyException("Change log holds no changes.");
            var after = isUndoChangeLog ? GetActualChangeIdFromUndoChangeLog(changeLog, afterChangeId) : afterChangeId;
            if (afterChangeId != null && (after == null || !changeLog.CommitedRange.IsChangeInRange(after)))
                throw new DBConcurrencyException("Change log does not contain change: " + afterChangeId);
            if (!isUndoChangeLog && toChangeId != null && !changeLog.CommitedRange.IsChangeInRange(toChangeId))
                throw new DBConcurrencyException("Change log does not contain change: " + toChangeId);
        }

        /// <summary>
        /// Undo ids continue after the log's end, mirrored: the undo of its last change comes
        /// first. With a log ending at 10, the undo of change 10 is 11 and that of change 7 is 14;
        /// the random value is kept.
        /// </summary>
        private static RandomSequence GetUndoChangeIdFromUndoChangeLog(ChangeLog changeLog, RandomSequence changeId)
        {
            return new RandomSequence(2 * changeLog.CommitedRange.To.Sequence - changeId.Sequence + 1, changeId.RandomValue);
        }

        /// <summary>
        /// A change id of the log is returned as is; an undo id gives the change it undoes;
        /// anything else gives null.
        /// </summary>
        private static RandomSequence GetActualChangeIdFromUndoChangeLog(ChangeLog changeLog, RandomSequence changeId)
        {
            if (changeId == null || changeLog.CommitedRange == null)
                return null;
            if (changeLog.CommitedRange.IsChangeInRange(changeId))
                return changeId;
            var sequence = 2 * changeLog.CommitedRange.To.Sequence - changeId.Sequence + 1;
            if (sequence < changeLog.CommitedRange.From.Sequence || sequence > changeLog.CommitedRange.To.Sequence)
                return null;
            return new RandomSequence(sequence, changeId.RandomValue);
        }

        // Rebase helpers

        private Task<bool> UpdatePrivateChangeLogIndexesAsync(string changeLogKey, ChangeLogSchema schema, RandomSequence minExpectedChangeId, CancellationToken cancellationToken)
        {
            return UpdateChangeLogIndexAsync(changeLogKey, schema, minExpectedChangeId, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, cancellationToken);
        }

        private Task<bool> UpdateMergeChangeLogIndexesAsync(string changeLogKey, ChangeLogSchema schema, RandomSequence minExpectedChangeId, CancellationToken cancellationToken)
        {
            return UpdateChangeLogIndexAsync(changeLogKey, schema, minExpectedChangeId, ChangeLogEntityKeyIndex.Name, cancellationToken);
        }

        /// <summary>
        /// The latest change of each entity of one type, from fromEntityId on in entity id order,
        /// with its base state.
        /// </summary>
        private async Task<Tuple<ChangeLogEntityChangeWithBaseState, Change>[]> GetCurrentChangesAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken)
        {
            var entries = await _changeLogEntityChangeByEntityTypeAndIdIndex.GetAsync(changeLogKey, entityType, fromEntityId, maxCount, cancellationToken).ConfigureAwait(false);
            if (entries.Length == 0)
                return new Tuple<ChangeLogEntityChangeWithBaseState, Change>[0];
            var changeBySequence = (await _timelineDatabase.GetChangesAsync(changeLogKey, entries.Select(e => e.CurrentChangeSequence), cancellationToken).ConfigureAwait(false))
                .ToDictionary(c => c.ChangeId.Sequence);
            return entries.OrderBy(e => e.EntityId).Select(e => Tuple.Create(e, changeBySequence[e.CurrentChangeSequence])).ToArray();
        }

        /// <summary>
        /// Turns private changes into changes on top of the public log. An entity the private log
        /// created gets the next free entity id, or, when the public log has an entity with the
        /// same key, becomes an update of that one; references are moved to the new ids. Changed
        /// entities are merged field by field with their public state.
        /// </summary>
        private async Task<Change[]> MergeWithPublicChangesAsync(Timeline timeline, string mergeChangeLogKey, Tuple<ChangeLogEntityChangeWithBaseState, Change>[] includedChanges,
            Dictionary<int, int> mergedEntityIdsBySourceId, RandomSequence lastRead, int lastAppliedEntityId, CancellationToken cancellationToken)
        {
            var mergedChanges = new List<Change>();
            var changeId = lastRead;
            var entityId = lastAppliedEntityId;
            foreach (var included in includedChanges)
            {
                var change = included.Item2;
                var isNew = included.Item1.BaseState == null;
                if (isNew && change.ChangeType == ChangeType.Delete)
                    continue;

                var values = MoveReferences(timeline.Schema, change.EntityType, change.NewValues, mergedEntityIdsBySourceId);
                if (isNew)
                {
                    var keyFieldName = timeline.Schema.EntityTypes[change.EntityType].KeyFieldName;
                    var existing = keyFieldName != null && values.ContainsKey(keyFieldName)
                        ? await _changeLogEntityKeyIndex.GetAsync(timeline.PublicChangeLogKey, change.EntityType, values[keyFieldName], cancellationToken).ConfigureAwait(false)
                        : null;
                    mergedEntityIdsBySourceId[change.EntityId] = existing?.EntityId ?? ++entityId;
                    change = existing == null
                        ? Change.CreateNew(change.ChangeId, change.EntityType, mergedEntityIdsBySourceId[change.EntityId], values)
                        : Change.CreateNew(change.ChangeId, change.EntityType, existing.EntityId, EntityValues.Empty).CreateUpdate(change.ChangeId, values);
                    isNew = existing == null;
                }
                else
                {
                    change = change.WithValues(values, change.OldValues);
                }

                var mergedChange = await MergeWithPreviousChangeAsync(timeline.PublicChangeLogKey, change, isNew, included.Item1.BaseState, entityId, cancellationToken).ConfigureAwait(false);
                if (mergedChange != null)
                    mergedChanges.Add(mergedChange.WithChangeId(changeId = changeId.Next()));
            }
            return mergedChanges.ToArray();
        }

        /// <summary>
        /// Null when nothing is left to apply: the public log deleted the entity, or the merged
        /// values equal the public ones.
        /// </summary>
        private static Change MergePublicAndPrivateChanges(EntityValues baseValues, Change publicChange, Change privateChange, int maxEntityId)
        {
            if (publicChange == null)
                return privateChange.ChangeType == ChangeType.Delete
                    ? null
                    : Change.CreateNew(privateChange.ChangeId, privateChange.EntityType, privateChange.EntityId, privateChange.NewValues);
            if (publicChange.ChangeType == ChangeType.Delete)
                return null;
            if (privateChange.ChangeType == ChangeType.Delete)
                return publicChange.CreateDelete(privateChange.ChangeId);

            // A field the private log changed from the base takes the private value; any other
            // field keeps the public one. Without a base the private values win.
            var publicValues = publicChange.NewValues;
            var privateValues = privateChange.NewValues;
            var merged = publicValues.Keys.Union(privateValues.Keys)
                .Select(k => new KeyValuePair<string, object>(k,
                    baseValues == null || !FieldEquals(baseValues, privateValues, k)
                        ? (privateValues.ContainsKey(k) ? privateValues[k] : null)
                        : (publicValues.ContainsKey(k) ? publicValues[k] : null)));
            return publicChange.CreateUpdate(privateChange.ChangeId, new EntityValues(merged).RemoveNullValues());
        }

        private static bool FieldEquals(EntityValues first, EntityValues second, string key)
        {
            object a, b;
            first.TryGetValue(key, out a);
            second.TryGetValue(key, out b);
            return JToken.DeepEquals(a == null ? JValue.CreateNull() : JToken.FromObject(a), b == null ? JValue.CreateNull() : JToken.FromObject(b));
        }

        private static EntityValues MoveReferences(ChangeLogSchema schema, string entityType, EntityValues values, Dictionary<int, int> newEntityIds)
        {
            var moved = schema.EntityTypes[entityType].Fields.Values
                .Where(f => f.ReferencedEntityTypeName != null && values.ContainsKey(f.Name) && values[f.Name] != null)
                .Select(f => values[f.Name] is string || !(values[f.Name] is System.Collections.IEnumerable)
                    ? new KeyValuePair<string, object>(f.Name, MoveReference(values.GetValue<int>(f.Name), newEntityIds))
                    : new KeyValuePair<string, object>(f.Name, values.GetValue<int[]>(f.Name).Select(id => MoveReference(id, newEntityIds)).ToArray()))
                .ToArray();
            return moved.Length == 0 ? values : values.AddOrReplaceWith(moved);
        }

        private static int MoveReference(int entityId, Dictionary<int, int> newEntityIds)
        {
            int newEntityId;
            return newEntityIds.TryGetValue(entityId, out newEntityId) ? newEntityId : entityId;
        }

        // Subscription helpers

        private Task<TimelineSubscription[]> GetTimelineSubscriptionsAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetSubscriptionsAsync(cancellationToken);
        }

        private async Task<TimelineSubscription> CreateTimelineSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            var timeline = (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.PublishKey == timelinePublishKey);
            if (timeline == null)
                throw new TimelineNotFoundException(timelinePublishKey);
            return await CreateTimelinesSubscriptionAsync(subscriptionName, timeline.TimelineKey, timelinePublishKey, cancellationToken).ConfigureAwait(false);
        }

        private async Task<TimelineSubscription> CreateTimelinesSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return await _timelineDatabase.CreateSubscriptionAsync(Guid.NewGuid().ToString("N"), subscriptionName, timelineKey, timelinePublishKey, cancellationToken).ConfigureAwait(false);
        }

        private Task<RandomSequence> SetTimelineSubscriptionPositionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _timelineDatabase.UpdateSubscriptionAsync(subscriptionKey, newPosition, timestamp, cancellationToken);
        }

        private Task DeleteTimelineSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _timelineDatabase.DeleteSubscriptionAsync(subscriptionKey, timestamp, cancellationToken);
        }

        /// <summary>
        /// One writer at a time for subscription updates.
        /// </summary>
        private sealed class WriteLock
        {
            private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

            public async Task<IDisposable> EnterWriteLockAsync(CancellationToken cancellationToken)
            {
                await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                return new Releaser(_semaphore);
            }

            private sealed class Releaser : IDisposable
            {
                private SemaphoreSlim _semaphore;

                public Releaser(SemaphoreSlim semaphore)
                {
                    _semaphore = semaphore;
                }

                public void Dispose()
                {
                    Interlocked.Exchange(ref _semaphore, null)?.Release();
                }
            }
        }
    }
}
