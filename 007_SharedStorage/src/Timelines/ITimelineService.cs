/*
 * Service contract for timelines as a whole. It creates and deletes timelines, switches them
 * between master and replica, takes in changes from several sources, and reads public, private and
 * new changes. It also manages subscriptions and collects garbage. AddChangesAsync,
 * AddLegacyTimelineChangesAsync and ImportPublicChangesAsync each take a Timeline and return one.
 * Most reads take a timeline key plus a change id to read after or sequence bounds, capped by
 * maxChangeCount.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline> CreateTimelineAsync(
            CreateTimeline createTimeline,
            CancellationToken cancellationToken);

        /// <summary>
        /// The role changes take a timeline key plus a RandomSequence timestamp rather than a
        /// Timeline object.
        /// </summary>
        Task<Timeline> ChangeTimelineToMasterAsync(
            string timelineKey,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task<Timeline> ChangeTimelineToReplicaAsync(
            string timelineKey,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task DeleteTimelineAsync(
            string timelineKey,
            string reason,
            SystemEnvironment environment,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the changes with property updates, the SystemEnvironment they come from, and the
        /// isSystemEnvironmentHome flag.
        /// </summary>
        Task<Timeline> AddChangesAsync(
            Timeline timeline,
            IEnumerable<Change> changes,
            TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment,
            bool isSystemEnvironmentHome,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike AddChangesAsync, also takes a DeviceUpdateState and a map from integer ids to
        /// source id strings, and has no home flag.
        /// </summary>
        Task<Timeline> AddLegacyTimelineChangesAsync(
            Timeline timeline,
            IEnumerable<Change> changes,
            TimelinePropertyUpdates propertyUpdates,
            DeviceUpdateState deviceUpdateState,
            IDictionary<int, string> sourceIdMap,
            SystemEnvironment environment,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes a lock key for the public change log; UnlockPublicChangeLogIfLocked takes the same
        /// kind of key.
        /// </summary>
        Task<Timeline> ImportPublicChangesAsync(
            Timeline timeline,
            IEnumerable<Change> changes,
            TimelinePropertyUpdates propertyUpdates,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes a Timeline object rather than a key, and returns at most maxChangeCount changes in
        /// a TimelineChanges.
        /// </summary>
        Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(
            Timeline timeline,
            int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// GetNewPublicChangesAsync and GetNewChangesAsync share one shape: a timeline key, the
        /// change id to read after, and a count cap.
        /// </summary>
        Task<TimelineChanges> GetNewPublicChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<TimelineChanges> GetNewChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<bool> TimelineContainsChangeAsync(
            string timelineKey, 
            RandomSequence changeId,
            CancellationToken cancellationToken);

        Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(
            string timelineKey, 
            string entityType, 
            IEnumerable<string> sourceIds,
            CancellationToken cancellationToken);

        /// <summary>
        /// Filters by subscription name, while ITimelineDatabase.GetSubscriptionsAsync takes no
        /// filter.
        /// </summary>
        Task<TimelineSubscription[]> GetSubscriptionsAsync(
            string subscriptionName,
            CancellationToken cancellationToken);

        Task<TimelineSubscription> GetSubscriptionAsync(
            string subscriptionName,
            string timelinePublishKey,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes no subscription key, although ITimelineDatabase.CreateSubscriptionAsync requires
        /// one.
        /// </summary>
        Task<TimelineSubscription> CreateSubscriptionAsync(
            string subscriptionName,
            string timelineKey, 
            string timelinePublishKey, 
            CancellationToken cancellationToken);

        Task<RandomSequence> UpdateSubscriptionAsync(
            string subscriptionKey,
            RandomSequence newPosition,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task DeleteSubscriptionAsync(
            string subscriptionKey,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task<Timeline> UnlockPublicChangeLogIfLocked(
            string timelineKey,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken);

        Task<Timeline> GetTimelineAsync(
            string timelineKey, 
            CancellationToken cancellationToken);

        Task<Timeline> GetTimelineBySingleInstanceKeyAsync(
            string singleInstanceKey,
            CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(
            CancellationToken cancellationToken);

        Task<string[]> GetTimelineKeysAsync(
            CancellationToken cancellationToken);

        Task DeleteUnusedChangeLogsAsync(
            string timelineKey, 
            CancellationToken cancellationToken);

        /// <summary>
        /// The entity lookups take a raw entity key object for one entity type; this one returns a
        /// nullable id.
        /// </summary>
        Task<int?> GetEntityIdByEntityKeyAsync(
            string timelineKey,
            string entityType,
            object entityKey,
            CancellationToken cancellationToken);

        Task<Change> GetLastChangeByEntityKeyAsync(
            string timelineKey,
            string entityType,
            object entityKey,
            CancellationToken cancellationToken);

        /// <summary>
        /// Changes can be fetched either by explicit change ids or by a capped sequence range.
        /// </summary>
        Task<TimelineChanges> GetChangesAsync(
            string timelineKey,
            IEnumerable<RandomSequence> changeIds,
            CancellationToken cancellationToken);

        Task<TimelineChanges> GetChangesAsync(
            string timelineKey,
            int fromSequence, 
            int toSequence,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(
            string timelineKey, 
            string entityType,
            int[] entityIds,
            CancellationToken cancellationToken);

        Task<Timeline> SetHomeEnvironmentAsync(
            Timeline timeline,
            string homeEnvironmentId,
            CancellationToken cancellationToken);

        Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes an age limit for timeline environments and a count limit for history entries.
        /// </summary>
        Task CollectGarbageAsync(
            TimeSpan maxTimelineEnvironmentAge,
            int maxTimelineHistoryKeepCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// True when the private change log was started on a public state that new public
        /// changes have since moved past.
        /// </summary>
        Task<bool> IsPrivateChangeLogRebaseRecommendedAsync(
            Timeline timeline,
            CancellationToken cancellationToken);

        /// <summary>
        /// Replays the private changes on top of the public change log's end.
        /// </summary>
        Task<Timeline> RebasePrivateChangeLogAsync(
            Timeline timeline,
            CancellationToken cancellationToken);

        Task<Timeline> SetPropertyUpdatesAsync(
            Timeline timeline,
            TimelinePropertyUpdates propertyUpdates,
            CancellationToken cancellationToken);
    }
}
