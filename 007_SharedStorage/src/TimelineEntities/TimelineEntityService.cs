using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>
    /// Reads the current state of timeline entities and adds the changes that entity services
    /// generate, drawing change ids and entity ids after the timeline's last ones.
    /// </summary>
    public class TimelineEntityService
    {
        private static readonly TimeSpan ActivityReportWaitTimeout = TimeSpan.FromSeconds(30);

        private readonly ITimelineService _timelineService;
        private readonly ITimelineIndexService _timelineIndexService;
        private readonly IChangeLogEntityChangeByEntityIdIndexReader _entityChangeByEntityIdIndex;
        private readonly IChangeLogEntityChangeByEntityTypeAndIdIndexReader _entityChangeByEntityTypeAndIdIndex;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineEntityService(ITimelineService timelineService, ITimelineIndexService timelineIndexService,
            IChangeLogEntityChangeByEntityIdIndexReader entityChangeByEntityIdIndex, IChangeLogEntityChangeByEntityTypeAndIdIndexReader entityChangeByEntityTypeAndIdIndex,
            IActivityReportDatabase activityReportDatabase, IDeviceInfoReader deviceInfoReader)
        {
            _timelineService = timelineService;
            _timelineIndexService = timelineIndexService;
            _entityChangeByEntityIdIndex = entityChangeByEntityIdIndex;
            _entityChangeByEntityTypeAndIdIndex = entityChangeByEntityTypeAndIdIndex;
            _activityReportDatabase = activityReportDatabase;
            _deviceInfoReader = deviceInfoReader;
        }

        public Task<Timeline> UpdateAsync(Timeline timeline, Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            return UpdateAsync(timeline, (getNextChangeId, getNextEntityId, ct) => getChangesToAddAsync(getNextChangeId, ct), cancellationToken);
        }

        /// <summary>
        /// Nothing is saved when no changes come back.
        /// </summary>
        public async Task<Timeline> UpdateAsync(Timeline timeline, Func<Func<RandomSequence>, Func<int>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            var changeId = timeline.GetLastChangeId();
            var entityId = timeline.EntityId;
            var changes = await getChangesToAddAsync(() => changeId = changeId.Next(), () => ++entityId, cancellationToken).ConfigureAwait(false);
            if (changes.Length == 0)
                return timeline;

            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
            return await _timelineService.AddChangesAsync(timeline, changes, null, environment, timeline.EnvironmentId == environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The current changes of the entities that exist (not deleted) among entityIds: the
        /// private log answers first, the public log for the rest.
        /// </summary>
        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            var changes = new List<Change>();
            var remainingIds = new HashSet<int>(entityIds);
            if (timeline.PrivateChangeLog?.CommitedRange != null)
            {
                await _timelineIndexService.UpdateIndexAsync(timeline.PrivateChangeLogKey, timeline.Schema, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, null, cancellationToken).ConfigureAwait(false);
                var sequences = new List<int>();
                foreach (var entityId in entityIds)
                {
                    var entry = (await _entityChangeByEntityTypeAndIdIndex.GetAsync(timeline.PrivateChangeLogKey, entityType, entityId, 1, cancellationToken).ConfigureAwait(false))
                        .SingleOrDefault(e => e.EntityId == entityId);
                    if (entry == null)
                        continue;
                    sequences.Add(entry.CurrentChangeSequence);
                    remainingIds.Remove(entityId);
                }
                changes.AddRange(await GetChangesBySequencesAsync(timeline, sequences, cancellationToken).ConfigureAwait(false));
            }
            if (remainingIds.Count > 0 && timeline.PublicChangeLog.CommitedRange != null)
            {
                await _timelineIndexService.UpdateIndexAsync(timeline.PublicChangeLogKey, timeline.Schema, ChangeLogEntityChangeByEntityIdIndex.Name, timeline.PrivateChangeLog?.ContinuesFrom?.Sequence, cancellationToken).ConfigureAwait(false);
                var entries = await _entityChangeByEntityIdIndex.GetAsync(timeline.PublicChangeLogKey, remainingIds, cancellationToken).ConfigureAwait(false);
                changes.AddRange(await GetChangesBySequencesAsync(timeline, entries.Select(e => e.CurrentChangeSequence), cancellationToken).ConfigureAwait(false));
            }
            return changes.Where(c => c.EntityType == entityType && c.ChangeType != ChangeType.Delete).ToArray();
        }

        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            return (await _timelineService.GetChangesAsync(timeline.TimelineKey, changeIds, cancellationToken).ConfigureAwait(false)).Changes
                .Where(c => c.ChangeType != ChangeType.Delete)
                .ToArray();
        }

        /// <summary>
        /// The id of another entity of the change's type whose key equals the change's key, or
        /// null.
        /// </summary>
        public async Task<int?> GetDuplicateKeyEntityIdAsync(Timeline timeline, Change change, CancellationToken cancellationToken)
        {
            var keyFieldName = timeline.Schema.EntityTypes[change.EntityType].KeyFieldName;
            if (keyFieldName == null || !change.NewValues.ContainsKey(keyFieldName))
                return null;
            var entityId = await _timelineService.GetEntityIdByEntityKeyAsync(timeline.TimelineKey, change.EntityType, change.NewValues[keyFieldName], cancellationToken).ConfigureAwait(false);
            return entityId == change.EntityId ? null : entityId;
        }

        /// <summary>
        /// Waits until the timeline's activity report has read up to the timeline's last change.
        /// </summary>
        public async Task WaitForActivityReportAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            var lastChangeId = timeline.GetLastChangeId();
            if (lastChangeId == null)
                return;
            var waited = TimeSpan.Zero;
            var delay = TimeSpan.FromMilliseconds(100);
            while (true)
            {
                var report = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
                if (report?.SubscriptionPosition != null && report.SubscriptionPosition.IsEqualOrGreaterThan(lastChangeId))
                    return;
                if (waited >= ActivityReportWaitTimeout)
                    throw new TimeoutException("Activity report not up to date: " + timeline.TimelineKey);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                waited += delay;
            }
        }

        private async Task<Change[]> GetChangesBySequencesAsync(Timeline timeline, IEnumerable<int> sequences, CancellationToken cancellationToken)
        {
            var result = new List<Change>();
            foreach (var sequence in sequences)
            {
                result.AddRange((await _timelineService.GetChangesAsync(timeline.TimelineKey, sequence, sequence, 1, cancellationToken).ConfigureAwait(false)).Changes);
            }
            return result.ToArray();
        }
    }
}
