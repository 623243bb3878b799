/*
 * Storage contract for timelines, their change logs, subscriptions and a history of timeline
 * operations. SaveTimelineAsync writes several things in one call: the updated timeline, the new
 * changes grouped by change log key, entity source map creates and updates, and a history entry.
 * Changes can be read by sequence range, by explicit sequences, or by entity source ids within a
 * timeline, and change ids can be read by range or by sequences without loading whole changes.
 * Deletes and subscription updates take a RandomSequence timestamp.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public interface ITimelineDatabase
    {
        Task<string> GetServerInfoAsync(
            CancellationToken cancellationToken);

        Task<Timeline> GetTimelineAsync(
            string timelineKey,
            CancellationToken cancellationToken);

        Task<Timeline> GetTimelineBySingleInstanceKeyAsync(
            string singleInstanceKey,
            CancellationToken cancellationToken);

        Task<RandomSequence> GetTimelineTimestampAsync(
            string timelineKey,
            CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(
            CancellationToken cancellationToken);

        Task<string[]> GetTimelineKeysAsync(
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes both the current and the updated timeline; changesToAddByChangeLogKey maps each
        /// change log key to the changes to add to that log.
        /// </summary>
        Task<Timeline> SaveTimelineAsync(
            Timeline currentTimeline,
            Timeline updatedTimeline,
            IDictionary<string, Change[]> changesToAddByChangeLogKey,
            EntitySourceMapEntry[] entitySourceMapCreates,
            EntitySourceMapEntry[] entitySourceMapUpdates,
            TimelineHistoryEntry timelineHistoryEntry,
            CancellationToken cancellationToken);

        Task DeleteTimelineAsync(
            string timelineKey,
            RandomSequence timestamp,
            TimelineHistoryEntry timelineHistoryEntry,
            CancellationToken cancellationToken);

        Task<string[]> GetChangeLogKeysAsync(
            CancellationToken cancellationToken);

        Task<ChangeLog> GetChangeLogAsync(
            string changeLogKey,
            CancellationToken cancellationToken);

        /// <summary>
        /// Range reads cap their result with maxChangeCount, whatever the width of the sequence
        /// range.
        /// </summary>
        Task<Change[]> GetChangesAsync(
            string changeLogKey,
            int fromSequence, int toSequence,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<Change[]> GetChangesAsync(
            string changeLogKey,
            IEnumerable<int> sequences,
            CancellationToken cancellationToken);

        /// <summary>
        /// Looks changes up by entity source ids for one entity type id and returns them in a
        /// string-keyed dictionary.
        /// </summary>
        Task<Dictionary<string, Change>> GetChangesAsync(
            Timeline timeline,
            byte entityTypeId,
            IEnumerable<string> entitySourceIds,
            CancellationToken cancellationToken);

        /// <summary>
        /// Same two selections as the GetChangesAsync overloads above, returning only change ids.
        /// </summary>
        Task<RandomSequence[]> GetChangeIdsAsync(
            string changeLogKey,
            int fromSequence, int toSequence,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<RandomSequence[]> GetChangeIdsAsync(
            string changeLogKey,
            IEnumerable<int> sequences,
            CancellationToken cancellationToken);

        Task<ChangeLog> SaveChangeLogAsync(
            ChangeLog changeLog,
            Change[] changesToAdd,
            CancellationToken cancellationToken);

        Task DeleteChangeLogAsync(
            string changeLogKey,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        // Subscription

        Task<TimelineSubscription[]> GetSubscriptionsAsync(
            CancellationToken cancellationToken);

        Task<TimelineSubscription> GetSubscriptionAsync(
            string subscriptionName,
            string timelinePublishKey,
            CancellationToken cancellationToken);

        Task<TimelineSubscription> CreateSubscriptionAsync(
            string subscriptionKey,
            string subscriptionName,
            string timelineKey,
            string timelinePublishKey,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns a RandomSequence, the same type as the timestamp parameter, so a value from one
        /// update can be passed to a later update or delete.
        /// </summary>
        Task<RandomSequence> UpdateSubscriptionAsync(
            string subscriptionKey,
            RandomSequence newPosition,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task DeleteSubscriptionAsync(
            string subscriptionKey,
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        // Timeline history

        Task DeleteOldTimelineHistoryEntriesAsync(
            int maxKeepCount,
            CancellationToken cancellationToken);

        Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(
            CancellationToken cancellationToken);

        // Other

        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(
            string changeLogKey,
            string entityType,
            int[] entityIds,
            CancellationToken cancellationToken);
    }
}
