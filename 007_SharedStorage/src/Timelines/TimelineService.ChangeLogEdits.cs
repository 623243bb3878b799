/*
 * Edits and queries the committed ranges of a timeline's change logs. Membership checks rule out
 * IDs by range first, accept the range ends at once, and only then read the database. Committed
 * ranges may only shrink from the start, and the database must confirm the new start. Private
 * changes are removed either by clearing the whole range or by trimming a leading run. Merging
 * copies a public log and then a private log, in batches, into a new log with a fresh key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using CyveTor.Storage.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
  public partial class TimelineService : ITimelineService
  {
    public async Task<bool> TimelineContainsChangeAsync(Timeline timeline, RandomSequence changeId, CancellationToken cancellationToken)
    {
      // A null timeline counts as not containing the change rather than throwing.
      if (timeline == null)
        return false;

      var changeLog = await FindChangeLogWithChangeIdAsync(timeline, changeId, cancellationToken).ConfigureAwait(false);

      return changeLog != null;
    }

    public async Task<EntityKeyViewItem> GetChangeEntityKeyAsync(ChangeLog changeLog, ChangeLogSchema schema, string entityType, object entityKey, CancellationToken cancellationToken)
    {
      // With no log or no committed range there is nothing to look up, so null is returned before
      // any index work.
      if (changeLog?.CommitedRange == null)
        return null;

      // The index must be updated up to the last committed change before reading, so a lookup
      // never returns stale keys.
      if (!await UpdateChangeLogIndexAsync(changeLog.ChangeLogKey, schema, changeLog.CommitedRange.To, ChangeLogEntityKeyIndex.Name, cancellationToken).ConfigureAwait(false))
        throw new InvalidOperationException("Public change log entity key index not up-to-date");

      return await _changeLogEntityKeyIndex.GetAsync(changeLog.ChangeLogKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> ChangeLogContainsChangeAsync(ChangeLog changeLog, RandomSequence changeId, bool isUndoLog, CancellationToken cancellationToken)
    {
      // Undo logs store their own IDs, so the ID must be mapped before the range test or it would
      // never match.
      if (isUndoLog)
      {
        // Convert undo ID to regular change ID
        changeId = GetActualChangeIdFromUndoChangeLog(changeLog, changeId);
      }

      // Optimisation - check that change ID is inside the range where we *might* find it
      if (changeId == null || !changeLog.CommitedRange.IsChangeInRange(changeId))
        return false;

      // The range ends are known from the log itself, so no database read is needed for them.
      if (changeId.Equals(changeLog.CommitedRange.From) || changeId.Equals(changeLog.CommitedRange.To))
        return true;

      // Only the sequence is queried; comparing the full ID also rejects an entry that shares the
      // sequence but has a different random part.
      var seq = (await _timelineDatabase.GetChangeIdsAsync(changeLog.ChangeLogKey, new[] { changeId.Sequence }, cancellationToken).ConfigureAwait(false))
        .SingleOrDefault();

      return changeId.Equals(seq);
    }

    private async Task<ChangeLog> SetCommitedRangeAsync(ChangeLog changeLog, RandomSequenceRange commitedRange, RandomSequence continuesFrom, CancellationToken cancellationToken)
    {
      var newChangeLog = changeLog.SetCommitedRange(commitedRange, continuesFrom);

      // A null new range means the log was cleared, so there is nothing to check.
      if (newChangeLog.CommitedRange != null)
      {
        if (!newChangeLog.CommitedRange.From.Equals(changeLog.CommitedRange.From))
        {
          // The first stored ID inside the new range (limit 1) must be exactly the new From, or
          // the range would start on a change that does not exist.
          var changeId = (await _timelineDatabase.GetChangeIdsAsync(changeLog.ChangeLogKey, newChangeLog.CommitedRange.From.Sequence, newChangeLog.CommitedRange.To.Sequence, 1, cancellationToken).ConfigureAwait(false))
                      .SingleOrDefault();

          if (!Equals(changeId, newChangeLog.CommitedRange.From))
            throw new InvalidOperationException("Invalid from in the new commited range: " + commitedRange.From);
        }

        // Only the start may move; changing the end throws.
        if (!newChangeLog.CommitedRange.To.Equals(changeLog.CommitedRange.To))
          throw new InvalidOperationException("Deleting changes from end is not allowed");
      }

      return newChangeLog;
    }

    public async Task<Timeline> RemoveChangesFromPrivateChangeLogAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
    {
      if (changes == null || !changes.Any() || timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.CommitedRange == null)
        return timeline;

      // Removing the last committed change clears the whole committed range and its continuation
      // point.
      if (changes.Any(c => c.ChangeId.Equals(timeline.PrivateChangeLog.CommitedRange.To)))
      {
        timeline = timeline.SetPrivateChangeLog(timeline.PrivateChangeLog.SetCommitedRange(null, null));
      }
      else if (changes.First().ChangeId.Equals(timeline.PrivateChangeLog.CommitedRange.From))
      {
        // One extra ID is read past the removed changes so that the new range start is known. For
        // example, with committed sequences 5 to 8 and changes at 5 and 6, IDs 5, 6 and 7 are
        // read, giving a range 7 to 8 that continues from 6.
        var lastCommitedIds = await _timelineDatabase.GetChangeIdsAsync(timeline.PrivateChangeLogKey, changes.First().ChangeId.Sequence, timeline.PrivateChangeLog.CommitedRange.To.Sequence, changes.Length + 1, cancellationToken).ConfigureAwait(false);
        RandomSequence lastCommitedId = null;
        RandomSequence firstNotCommitedId = null;
        // The loop walks the matching prefix: lastCommitedId is the last removed ID and
        // firstNotCommitedId is the first one that differs.
        for (var i = 0; i < changes.Length; i++)
        {
          if (!lastCommitedIds[i].Equals(changes[i].ChangeId))
          {
            firstNotCommitedId = lastCommitedIds[i];
            break;
          }
          lastCommitedId = lastCommitedIds[i];
        }
        // When every change matched, the ID after them becomes the new start.
        if (firstNotCommitedId == null && lastCommitedIds.Length > changes.Length)
        {
          firstNotCommitedId = lastCommitedIds[changes.Length];
        }
        var commitedRange = new RandomSequenceRange(firstNotCommitedId, timeline.PrivateChangeLog.CommitedRange.To);
        var changeLog = await SetCommitedRangeAsync(timeline.PrivateChangeLog, commitedRange, lastCommitedId, cancellationToken);

        timeline = timeline.SetPrivateChangeLog(changeLog);
      }

      return timeline;
    }

    private async Task<ChangeLog> MergeChangeLogsAsync(ChangeLog publicChangeLog, ChangeLog privateChangeLog, CancellationToken cancellationToken)
    {
      // Equals also accepts a public log with no committed range paired with a private log that
      // continues from null.
      if (!Equals(publicChangeLog.CommitedRange?.To, privateChangeLog.ContinuesFrom))
        throw new InvalidOperationException("Private change log must continue from end of public change log. " +
                                            $"Public change log last change ID is '{publicChangeLog.CommitedRange?.To}'. " +
                                            $"Private change log continues from change ID '{privateChangeLog.ContinuesFrom}'");

      var mergedChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());

      // Public changes go first so the merged order follows the private log's continuation.
      mergedChangeLog = await CopyChangesAsync(publicChangeLog, mergedChangeLog, cancellationToken).ConfigureAwait(false);
      mergedChangeLog = await CopyChangesAsync(privateChangeLog, mergedChangeLog, cancellationToken).ConfigureAwait(false);

      // When Timestamp is still null here, the merged log is saved with no changes.
      if (mergedChangeLog.Timestamp == null)
        mergedChangeLog = await _timelineDatabase.SaveChangeLogAsync(mergedChangeLog, null, cancellationToken).ConfigureAwait(false);

      return mergedChangeLog;
    }

    private async Task<ChangeLog> CopyChangesAsync(ChangeLog fromChangeLog, ChangeLog toChangeLog, CancellationToken cancellationToken)
    {
      if (fromChangeLog.CommitedRange == null)
        return toChangeLog;

      var fromSeq = fromChangeLog.CommitedRange.From.Sequence;
      var toSeq = fromChangeLog.CommitedRange.To.Sequence;

      // Loads in chunks of MergeBatchSize. Each chunk is appended and saved, and the next read
      // starts one past the last sequence returned, so gaps in sequences are skipped.
      while (fromSeq <= toSeq)
      {
        var changes = await _timelineDatabase.GetChangesAsync(fromChangeLog.ChangeLogKey, fromSeq, toSeq, MergeBatchSize, cancellationToken).ConfigureAwait(false);

        // An empty batch ends the loop even when fromSeq has not passed toSeq.
        if (!changes.Any())
          break;

        toChangeLog = await _timelineDatabase.SaveChangeLogAsync(toChangeLog.AddChanges(changes), changes, cancellationToken).ConfigureAwait(false);

        // Chunked load
        fromSeq = changes.Last().ChangeId.Sequence + 1;
      }

      return toChangeLog;
    }
  }
}
