/*
 * Serves the synchronization layer on top of ITimelineService: reading a timeline's state,
 * importing public changes, handing out private changes, creating replicas and deleting timelines.
 * Every write path first takes a per-timeline update lock from TimelineLockService, waiting at
 * most five seconds, and releases it when the using block ends. Imports and private-change reads
 * use optimistic concurrency: the caller passes the last change ID it knows, and this must equal
 * the end of the public log's committed range or a DBConcurrencyException is thrown. Results are
 * turned into TimelineSynchronizationState by one shared helper, which also looks up the device
 * name of the timeline's environment.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Synchronization;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client
{
    public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        /// <summary>
        /// Maximum wait for every timeline lock taken here; both lock helpers pass it to the lock
        /// service.
        /// </summary>
        private static readonly TimeSpan TimelineLockTimeout = TimeSpan.FromSeconds(5);

        public LocalTimelineSynchronizationDatabase(
            ITimelineService timelineService, 
            TimelineLockService timelineLockService, 
            IDeviceInfoReader deviceInfoReader,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        /// <summary>
        /// A missing timeline gives a null state rather than an exception, so callers must check
        /// for null.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.GetTimelineState"))
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                if (timeline == null)
                {
                    return null;
                }

                return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.AddPublicChanges"))
            {
                using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    // The static Equals also compares nulls: a timeline with no committed public
                    // changes has a null range end, so it matches only when expectedLastChangeId
                    // is null too.
                    if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
                    {
                        throw new DBConcurrencyException(
                            $"Unexpected last change ID for timeline '{timelineKey}'. " +
                            $"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'.");
                    }

                    // The helper starts from empty property updates and adds the last master
                    // change sequence. Passing it to the import stores the sequence in the same
                    // call as the changes.
                    var timestampUpdates = LastMasterChangeSequenceHelper.UpdateLastMasterChangeSequence(
                        TimelinePropertyUpdates.Empty, lastMasterChangeSequence);

                    var timeline = await _timelineService.ImportPublicChangesAsync(timelineLock.Timeline, changes, timestampUpdates, null, cancellationToken).ConfigureAwait(false);
                    return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Takes the same update lock as the import path, so this property update cannot interleave
        /// with an import on the same timeline.
        /// </summary>
        public async Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.UpdateLastMasterChangeSequence"))
            {
                using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    var timestampUpdates = LastMasterChangeSequenceHelper.UpdateLastMasterChangeSequence(
                        TimelinePropertyUpdates.Empty, lastMasterChangeSequence);

                    await _timelineService.SetPropertyUpdatesAsync(timelineLock.Timeline, timestampUpdates, cancellationToken).ConfigureAwait(false);
                }
            }
        }
       
        /// <summary>
        /// A DBConcurrencyException raised by the timeline service is returned as a null result
        /// instead of being thrown, so callers must handle null.
        /// </summary>
        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.GetNewPublicChanges"))
            {
                try
                {
                    var timelineChanges = await _timelineService.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);

                    return new TimelineSynchroniationChanges(
                        await CreateTimelineSynchronizationStateAsync(timelineChanges.Timeline, cancellationToken).ConfigureAwait(false),
                        timelineChanges.Changes);
                }
                catch (DBConcurrencyException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes only the lock and does not load the timeline, because the replica is created
        /// inside the lock. The caller's homeEnvironment becomes the replica's home, and the
        /// current machine's environment is passed separately as the last argument.
        /// </summary>
        public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey, string name, ChangeLogSchemaType schemaType, SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.CreateTimelineReplica"))
            {
                using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    // Describes the current machine from system info and device info. The
                    // device-info task is waited on synchronously and is not given the caller's
                    // cancellation token.
                    var homeSystemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result);
                    // Single throws when no schema, or more than one, matches both the name and
                    // the version of schemaType.
                    var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == schemaType.Name && s.Type.Version == schemaType.Version);
                    // A property is stored only when a sequence is given. For example, null gives
                    // an empty property array and 42 gives one last-master-change-sequence
                    // property.
                    var properties = lastMasterChangeSequence == null
                        ? new TimelineProperty[0]
                        : new[] { LastMasterChangeSequenceHelper.CreateProperty(lastMasterChangeSequence.Value) };

                    var createTimeline = CreateTimeline.Replica(timelineKey, homeEnvironment, 0, name, schema, properties, homeSystemEnvironment);

                    var timeline = await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
                    return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.DeleteTimeline"))
            {
                using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    // The current machine's environment is passed to the delete call together with
                    // the reason.
                    var homeSystemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result);

                    await _timelineService.DeleteTimelineAsync(timelineKey, reason, homeSystemEnvironment, cancellationToken).ConfigureAwait(false);
                }
            }
        }


        /// <summary>
        /// Under the update lock, this checks the expected last public change ID and rebases the
        /// private log onto the current public log. It then reads up to maxChangeCount private
        /// changes and re-reads the timeline to confirm that its timestamp has not moved since the
        /// rebase. It throws DBConcurrencyException when the ID does not match and
        /// InvalidOperationException when the timestamp changed.
        /// </summary>
        public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalTimelineSynchronizationDatabase.PrepareAndGetPrivateChangesAsync"))
            {
                using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
                    {
                        throw new DBConcurrencyException($"Unexpected last change ID for timeline '{timelineKey}'. " +
                                                         $"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'.");
                    }

                    var rebasedTimeline = await _timelineService.RebasePrivateChangeLogAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false);

                    // After the rebase, no committed private range means there is nothing to send,
                    // so an empty array is returned without reading changes.
                    if (rebasedTimeline.PrivateChangeLog.CommitedRange == null)
                    {
                        return new Change[0];
                    }
                    // Reads the private log's committed range, from its first sequence to its
                    // last, capped at maxChangeCount changes.
                    var timelineChanges = await _timelineService.GetChangesAsync(rebasedTimeline.TimelineKey, rebasedTimeline.PrivateChangeLog.CommitedRange.From.Sequence, rebasedTimeline.PrivateChangeLog.CommitedRange.To.Sequence, maxChangeCount, cancellationToken).ConfigureAwait(false);

                    var latestTimeline = await _timelineService.GetTimelineAsync(rebasedTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);


                    // A different timestamp means the timeline changed between the rebase and the
                    // read, so the changes just read may not belong to the rebased state.
                    if (!latestTimeline.Timestamp.Equals(rebasedTimeline.Timestamp))
                    {
                        throw new InvalidOperationException($"Timeline was updated key:{rebasedTimeline.TimelineKey},old timestamp:{rebasedTimeline.Timestamp}, new timestamp: {latestTimeline.Timestamp}");
                    }


                    return timelineChanges.Changes;
                }
            }
        }

        /// <summary>
        /// Locks only, for paths that do not need the current timeline. Disposing the result
        /// releases the lock.
        /// </summary>
        private Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
        }

        /// <summary>
        /// Locks and also loads the timeline, which is exposed as SingleTimelineLock.Timeline.
        /// Disposing the result releases the lock.
        /// </summary>
        private Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
        }

        /// <summary>
        /// When the environment lookup finds nothing, env is null and DeviceName stays null. The
        /// private change count is To minus From plus one, so sequences 5 to 9 give 5. With no
        /// private log or no committed range the subtraction is null and ?? turns it into 0. The
        /// flag before UpdateProtocol is true exactly when the timeline has no private log.
        /// </summary>
        private async Task<TimelineSynchronizationState> CreateTimelineSynchronizationStateAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            var env = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                new SystemEnvironment { EnvironmentId = timeline.EnvironmentId, DeviceName = env?.Environment?.DeviceName },
                timeline.Schema.Type,
                timeline.PublicChangeLog.CommitedRange?.To,
                (timeline.PrivateChangeLog?.CommitedRange?.To.Sequence - timeline.PrivateChangeLog?.CommitedRange?.From.Sequence + 1) ?? 0,
                timeline.PublicChangeLog.LastGarbageCollectedChangeId,
                timeline.PrivateChangeLog == null,
                timeline.UpdateProtocol);
        }
    }
}
