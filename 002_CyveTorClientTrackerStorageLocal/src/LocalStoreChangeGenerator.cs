using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Tracker.TimelineCommandGenerators.Commands;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Turns activity commands into changes of this device's computer usage, application and
    /// document timelines (created when missing). An activity that continues or repeats the
    /// group's last one extends it instead of adding another.
    /// </summary>
    public class LocalStoreChangeGenerator
    {
        private static readonly ChangeLogSchema[] Schemas = { ChangeLogSchemas.ComputerUsage, ChangeLogSchemas.Application, ChangeLogSchemas.Document };

        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly AsyncLock _timelinesLock = new AsyncLock();

        /// <summary>
        /// Group and last activity changes of the committed states, by timeline key; valid while
        /// the timeline's last change is the one committed here.
        /// </summary>
        private readonly Dictionary<string, LocalStoreProcessingTimelineState> _committedStates = new Dictionary<string, LocalStoreProcessingTimelineState>();

        public LocalStoreChangeGenerator(ITimelineService timelineService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
        }

        public void InvalidateCache()
        {
            lock (_committedStates)
                _committedStates.Clear();
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
        {
            var timelineLock = await _timelinesLock.LockAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
                var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                    .Where(t => t.EnvironmentId == deviceInfo.EnvironmentId)
                    .ToArray();

                var result = new List<Timeline>();
                foreach (var schema in Schemas)
                {
                    var timeline = timelines.FirstOrDefault(t => t.Schema.Type.Name == schema.Type.Name);
                    if (timeline == null)
                    {
                        var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo);
                        timeline = await _timelineService.CreateTimelineAsync(
                            CreateTimeline.ClientMaster(Guid.NewGuid().ToString("N"), 0, ChangeLogSchemas.GetDisplayName(schema.Type.Name), schema, null, environment),
                            cancellationToken).ConfigureAwait(false);
                    }

                    result.Add(timeline);
                }

                return new MultiTimelineLock(timelineLock, result.ToArray());
            }
            catch
            {
                timelineLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The command type is the schema type name of the timeline the commands are for.
        /// </summary>
        public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(
            Timeline[] timelines, string commandType, AddActivityCommand[] commands, CancellationToken cancellationToken)
        {
            var timeline = timelines.Single(t => t.Schema.Type.Name == commandType);
            var state = new LocalStoreProcessingTimelineState(timeline);
            var committedState = GetCommittedState(timeline);

            foreach (var command in commands)
            {
                var groupChange = await GetOrCreateGroupAsync(state, committedState, command, cancellationToken).ConfigureAwait(false);

                var interval = ActivityTimeInterval.CreateValidOrNull(command.StartTime, command.EndTime);
                if (interval == null)
                    continue;

                var lastActivity = state.GetLastActivityChanges()
                    .Concat((committedState?.GetLastActivityChanges() ?? Enumerable.Empty<Change>()).Where(c => state.GetLastChangeByActivityId(c.EntityId) == null))
                    .Where(c => c.NewValues.GetValue<int>("groupId") == groupChange.EntityId)
                    .OrderByDescending(c => ActivityTimeInterval.Get(c.NewValues).End)
                    .FirstOrDefault();
                var lastInterval = lastActivity == null ? null : ActivityTimeInterval.Get(lastActivity.NewValues);

                Change change;
                if (lastInterval != null && interval.Start <= lastInterval.End && interval.End >= lastInterval.Start)
                {
                    var joined = ActivityTimeInterval.CreateValidOrNull(
                        interval.Start < lastInterval.Start ? interval.Start : lastInterval.Start,
                        interval.End > lastInterval.End ? interval.End : lastInterval.End);
                    change = lastActivity.CreateUpdate(() => state.UpdateLastChangeId(), lastActivity.NewValues.AddOrReplaceWith(new[] { joined.CreateFieldValue() }));
                }
                else
                {
                    change = Change.CreateNew(state.UpdateLastChangeId(), EntityTypes.Activity, state.UpdateLastEntityId(), EntityValues.CreateNonNullValues(
                        new KeyValuePair<string, object>("groupId", groupChange.EntityId),
                        new KeyValuePair<string, object>("name", command.GroupName),
                        interval.CreateFieldValue(),
                        new KeyValuePair<string, object>("isActive", true)));
                }

                if (change == null)
                    continue;
                state.AddChange(change, null);
                state.SetLastChangeByActivityId(change.EntityId, change);
            }

            if (!state.ContainsChanges)
                return new LocalStoreChangeGeneratorTimelineState[0];

            return new[] { new LocalStoreChangeGeneratorTimelineState(state.TimelineKey, state.LastChangeIdBeforeUpdate, state.LastEntityIdBeforeUpdate, state.GetChanges(), state.GetEntityKeysByEntityIds()) };
        }

        /// <summary>
        /// Called with the timeline as saved, so the next changes continue from what was written.
        /// </summary>
        public void CommitTimelineState(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            lock (_committedStates)
            {
                var committed = new LocalStoreProcessingTimelineState(timeline);
                var previous = _committedStates.GetValueOrDefault(timeline.TimelineKey);
                var groupChanges = previous == null
                    ? new List<Change>()
                    : previous.GetEntityKeysByEntityIds().Select(kv => kv.Value as string).Where(k => k != null)
                        .Select(k => { Change c; previous.TryGetGroupChangeByGroupKey(k, out c); return c; }).ToList();
                var activityChanges = (previous?.GetLastActivityChanges() ?? Enumerable.Empty<Change>()).ToList();
                groupChanges.AddRange(timelineState.Changes.Where(c => c.EntityType == EntityTypes.Group));
                activityChanges.AddRange(timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity));

                foreach (var groupChange in groupChanges.Where(c => c != null))
                    committed.SetGroupChange(groupChange.NewValues.GetValue<string>("key"), groupChange);

                // Only the latest activity of each group can be extended.
                foreach (var activityChange in activityChanges.GroupBy(c => c.EntityId).Select(g => g.Last())
                    .GroupBy(c => c.NewValues.GetValue<int>("groupId"))
                    .Select(g => g.OrderByDescending(c => ActivityTimeInterval.Get(c.NewValues).End).First()))
                {
                    committed.SetLastChangeByActivityId(activityChange.EntityId, activityChange);
                }

                _committedStates[timeline.TimelineKey] = committed;
            }
        }

        private LocalStoreProcessingTimelineState GetCommittedState(Timeline timeline)
        {
            lock (_committedStates)
            {
                var committed = _committedStates.GetValueOrDefault(timeline.TimelineKey);
                return committed != null && Equals(committed.LastChangeIdBeforeUpdate, timeline.GetLastChangeId()) ? committed : null;
            }
        }

        private async Task<Change> GetOrCreateGroupAsync(LocalStoreProcessingTimelineState state, LocalStoreProcessingTimelineState committedState, AddActivityCommand command, CancellationToken cancellationToken)
        {
            Change groupChange;
            if (state.TryGetGroupChangeByGroupKey(command.GroupKey, out groupChange) && groupChange != null)
                return groupChange;
            if (committedState == null || !committedState.TryGetGroupChangeByGroupKey(command.GroupKey, out groupChange))
                groupChange = await _timelineService.GetLastChangeByEntityKeyAsync(state.TimelineKey, EntityTypes.Group, command.GroupKey, cancellationToken).ConfigureAwait(false);

            if (groupChange != null && groupChange.ChangeType != ChangeType.Delete)
            {
                state.SetGroupChange(command.GroupKey, groupChange);
                return groupChange;
            }

            groupChange = Change.CreateNew(state.UpdateLastChangeId(), EntityTypes.Group, state.UpdateLastEntityId(), EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("key", command.GroupKey),
                new KeyValuePair<string, object>("name", command.GroupName)));
            state.AddChange(groupChange, command.GroupKey);
            return groupChange;
        }
    }
}
