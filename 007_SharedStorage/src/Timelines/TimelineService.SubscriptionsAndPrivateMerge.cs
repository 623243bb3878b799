/*
 * Private helpers for timelines and subscriptions, plus a merge that rebases a timeline's private
 * change log onto its public one. Subscription position updates and deletions run inside the
 * service's write lock, while lookups and creations do not. The merge first requires the public
 * and private log indexes to reach their committed ends. It then walks private changes one entity
 * type at a time, in dependency order, and merges each batch against the public log into a fresh
 * change log that is saved after every non-empty batch. The old private log moves to the undo
 * logs, and the merge log takes its place in the returned timeline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using CyveTor.Storage;
using Shared.Storage.Entities;

namespace Shared.Storage.Timelines
{
  public partial class TimelineService : ITimelineService
  {
    /// <summary>
    /// Looks the timeline up by key, then hands the membership check to the overload that takes a
    /// timeline.
    /// </summary>
    private async Task<bool> TimelineContainsChange(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
    {
      var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      return await TimelineContainsChangeAsync(timeline, changeId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Dictionary<string, Change>> GetSourceIdsMappedToLastMergedChangesAsync(string timelineKey, string entityType, IEnumerable<string> sourceIds, CancellationToken cancellationToken)
    {
      var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      // The entity source map of the public log points at each entity's latest change.
      return await _timelineDatabase.GetChangesAsync(timeline, EntitySourceIdMapEntityTypes.GetEntityTypeId(entityType), sourceIds, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TimelineSubscription[]> GetTimelineSubscriptions(string subscriptionName, CancellationToken cancellationToken)
    {
      var subscriptions = await GetTimelineSubscriptionsAsync(cancellationToken).ConfigureAwait(false);
      // The == comparison is exact and case-sensitive, and no match yields an empty array rather
      // than null.
      return subscriptions.Where(s => s.SubscriptionName == subscriptionName).ToArray();
    }

    private async Task<TimelineSubscription> CreateTimelineSubscription(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
    {
      System.Diagnostics.Trace.WriteLine("Creating timeline subscription");
      return await CreateTimelineSubscriptionAsync(
        subscriptionName,
        timelinePublishKey,
        cancellationToken).ConfigureAwait(false);
    }

    private async Task<TimelineSubscription> CreateTimelinesSubscription(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
    {
      System.Diagnostics.Trace.WriteLine("Creating timeline subscription");
      return await CreateTimelinesSubscriptionAsync(
        subscriptionName,
        timelineKey,
        timelinePublishKey,
        cancellationToken).ConfigureAwait(false);
    }

    private async Task<RandomSequence> SetTimelineSubscriptionPosition(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
    {
      // The write lock is held for the whole update, so it cannot interleave with other
      // write-locked work on _lock such as DeleteTimelineSubscription.
      using (await _lock.EnterWriteLockAsync(cancellationToken).ConfigureAwait(false))
      {
        return await SetTimelineSubscriptionPositionAsync(subscriptionKey, newPosition, timestamp, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task DeleteTimelineSubscription(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
    {
      using (await _lock.EnterWriteLockAsync(cancellationToken).ConfigureAwait(false))
      {
        await DeleteTimelineSubscriptionAsync(subscriptionKey, timestamp, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task<Tuple<Timeline, Change[]>> MergePrivateAndPublicChangeLogs(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken)
    {
      // The merge reads both logs through their indexes, so each must reach its log's committed
      // end; a false result aborts the merge before anything is written.
      if (!await UpdatePublicChangeLogIndexesAsync(timeline.PublicChangeLogKey, timeline.Schema, timeline.PublicChangeLog.CommitedRange.To, cancellationToken).ConfigureAwait(false))
      {
        throw new InvalidOperationException("Public change log indexes not up-to-date");
      }

      if (!await UpdatePrivateChangeLogIndexesAsync(timeline.PrivateChangeLogKey, timeline.Schema, timeline.PrivateChangeLog.CommitedRange.To, cancellationToken).ConfigureAwait(false))
      {
        throw new InvalidOperationException("Private change log indexes not up-to-date");
      }

      // The result goes into a new log with its own key, which starts with no committed range, so
      // the index update inside the loop is skipped until the first batch is saved.
      var mergeChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());
      var lastRead = timeline.PublicChangeLog.CommitedRange.To;
      var lastAppliedEntityId = timeline.PublicChangeLog.EntityId;
      // Kept for the whole merge rather than per entity type, so every MergeWithPublicChangesAsync
      // call sees the entries built by earlier batches and types.
      var mergedEntityIdsBySourceId = new Dictionary<int, int>();

      foreach (var entityType in timeline.Schema.EntityTypesSortedByDependencies)
      {
        // Paging cursor over private entity ids, reset to 0 for each entity type.
        var lastEntityId = 0;

        while (true)
        {
          // After a batch has been saved, the merge log's indexes are brought up to its committed
          // end before the next batch is merged, and a failure aborts the merge.
          if (mergeChangeLog.CommitedRange != null)
          {
            if (!await UpdateMergeChangeLogIndexesAsync(mergeChangeLog.ChangeLogKey, timeline.Schema, mergeChangeLog.CommitedRange.To, cancellationToken).ConfigureAwait(false))
            {
              throw new InvalidOperationException("Merge change log indexes not up-to-date");
            }
          }

          var includedChanges = await GetCurrentChangesAsync(timeline.PrivateChangeLogKey, entityType.Name, lastEntityId, MergeBatchSize, cancellationToken).ConfigureAwait(false);

          if (includedChanges.Length == 0)
            break;

          var mergedChanges = await MergeWithPublicChangesAsync(timeline, mergeChangeLog.ChangeLogKey, includedChanges, mergedEntityIdsBySourceId, lastRead, lastAppliedEntityId, cancellationToken).ConfigureAwait(false);

          if (mergedChanges.Length > 0)
          {
            // The first append continues from the public log's committed end, and later appends
            // keep the merge log's own ContinuesFrom.
            mergeChangeLog = mergeChangeLog.AddChanges(mergedChanges, mergeChangeLog.ContinuesFrom ?? timeline.PublicChangeLog.CommitedRange.To, timeline.PublicChangeLog.EntityId);
            mergeChangeLog = await _timelineDatabase.SaveChangeLogAsync(
              mergeChangeLog,
              mergedChanges,
              cancellationToken).ConfigureAwait(false);
            // These two values feed the next MergeWithPublicChangesAsync call, so later batches
            // are merged against a position that includes this batch's output.
            lastRead = mergeChangeLog.CommitedRange.To;
            lastAppliedEntityId = Math.Max(lastAppliedEntityId, mergedChanges.Max(c => c.EntityId));
          }

          // Advances past the largest entity id in the batch even when nothing merged, so ids 3, 7
          // and 12 make the next query start at 13; the loop ends on the first empty batch.
          lastEntityId = includedChanges.Max(c => c.Item1.EntityId) + 1;
        }
      }

      // The Set methods return a timeline that is reassigned here, and the caller receives it
      // through the returned tuple.
      timeline = timeline
        .SetUndoChangeLogs(timeline.UndoChangeLogs.Append(timeline.PrivateChangeLog))
        .SetPrivateChangeLog(mergeChangeLog);

      // When nothing was merged or maxChangeCount is 0, the result is an empty array and no read
      // happens; otherwise up to maxChangeCount changes from the merge log's committed range are
      // fetched.
      var mergeChanges = mergeChangeLog.CommitedRange != null && maxChangeCount != 0 ?
        await _timelineDatabase.GetChangesAsync(mergeChangeLog.ChangeLogKey, mergeChangeLog.CommitedRange.From.Sequence, mergeChangeLog.CommitedRange.To.Sequence, maxChangeCount, cancellationToken).ConfigureAwait(false) :
        new Change[0];

      return Tuple.Create(timeline, mergeChanges);
    }
  }
}
