/*
 * Switches timelines that belong to this device between master and replica to match the configured
 * server's timeline settings. A replica (one with a private change log) that no server timeline
 * setting includes becomes master. A master that some setting includes becomes replica. Each round
 * of the loop re-reads the settings and the timeline cache, picks one timeline, changes it, and
 * repeats until nothing is left to change. An async lock lets only one pass run at a time. Each
 * change happens under a per-timeline lock, and the conditions are tested again on the locked
 * copy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DeviceInformation;

namespace CyveTor.Client.Synchronization
{
    public class TimelineMasterAndReplicaChanger
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineCache _timelineCache;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Serializes whole passes. Settings-triggered and timer-triggered checks would otherwise
        /// walk the same timelines at once.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();

        public TimelineMasterAndReplicaChanger(
            GlobalAppSettings appSettings,
            ITimelineCache timelineCache,
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            IDeviceInfoReader deviceInfoReader)
        {
            _appSettings = appSettings;
            _timelineCache = timelineCache;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task CheckTimelinesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var deviceInfo = _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result;
                // Only timelines whose environment id equals this device's are ever changed.
                var deviceEnvironmentId = deviceInfo.EnvironmentId;

                while (true)
                {
                    var settings = _appSettings.GetSnapshot();
                    var server = settings.GetServer();
                    // With no server configured the list is empty. Then every owned replica
                    // qualifies to become master, and no master qualifies to become replica.
                    var serverTimelines = server?.Timelines ?? new SettingsServerTimeline[0];

                    Timeline masterChangeTimeline = _timelineCache.Timelines
                        .FirstOrDefault(t => ShouldChangeToMaster(t, deviceEnvironmentId, serverTimelines));

                    // Replica candidates are searched only when no master candidate was found, so
                    // switches to master are handled first.
                    Timeline replicaChangeTimeline = masterChangeTimeline == null ?
                        _timelineCache.Timelines
                            .FirstOrDefault(t => ShouldChangeToReplica(t, deviceEnvironmentId, serverTimelines)) :
                        null;

                    if (masterChangeTimeline == null && replicaChangeTimeline == null)
                    {
                        break;
                    }

                    // The cached timeline may be out of date. The decision is therefore made again
                    // on the locked copy below, and the timestamp passed on comes from that copy.
                    using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
                        (masterChangeTimeline ?? replicaChangeTimeline).TimelineKey,
                        TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
                    {
                        if (ShouldChangeToMaster(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
                        {
                            await _timelineService.ChangeTimelineToMasterAsync(timelineLock.Timeline.TimelineKey,
                                timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);

                            // The loop restarts so settings and cache are re-read before the next
                            // candidate is chosen.
                            continue;
                        }

                        if (ShouldChangeToReplica(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
                        {
                            await _timelineService.ChangeTimelineToReplicaAsync(timelineLock.Timeline.TimelineKey,
                                timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True for an owned replica that no server timeline setting includes under the device
        /// home, e.g. a replica when no server is set.
        /// </summary>
        private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId &&
                   timeline.PrivateChangeLog != null &&
                   !serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }

        /// <summary>
        /// The mirror of ShouldChangeToMaster: an owned master that at least one setting includes.
        /// </summary>
        private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId &&
                   timeline.PrivateChangeLog == null &&
                   serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }
    }
}
