/*
 * Merges an incoming change with the entity's previous change, brings a change log's indexes up to
 * an expected change id, and reads ranges of committed changes, forward or as undos. The merge
 * finds the entity's current sequence through the entity-change-by-entity-id index and then loads
 * that change from the timeline database. The index update runs three index updates in a fixed
 * order, stopping at the first one that falls short. GetChanges validates the query, reads, then
 * re-reads the change log and validates again if its committed range moved meanwhile.
 */
namespace Shared.Storage.Timelines
{
  using System;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using System.Threading.Tasks;
  using ChangeLogs;
  using ChangeLogs.Indexes.EntityKey;
  using ChangeLogs.Indexes.EntityChangeByEntityId;
  using ChangeLogs.Indexes.EntityReferenceCount;
  using ChangeLogs.Schema;
  using CyveTor.Storage;

  public partial class TimelineService : ITimelineService
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<Change> MergeWithPreviousChangeAsync(
      string publicChangeLogKey,
      Change change,
      bool isNew,
      EntityValues baseValues,
      int maxEntityId,
      CancellationToken cancellationToken)
    {
      // Create changes are returned as given, without any lookup or merge.
      if (change.ChangeType == ChangeType.Create)
        return change;

      // Sequence 0 stands for "no previous change": new entities skip the index, and
      // SingleOrDefault yields 0 when the index has no entry for the entity.
      var previousChangeSequence = isNew
        ? 0
        : (await _changeLogEntityChangeByEntityIdIndex
            .GetAsync(publicChangeLogKey, new int[] { change.EntityId }, cancellationToken)
            .ConfigureAwait(false))
          .Select(c => c.CurrentChangeSequence)
          .SingleOrDefault();

      var previousChange = previousChangeSequence == 0
        ? null
        : (await _timelineDatabase.GetChangesAsync(
            publicChangeLogKey,
            new[] { previousChangeSequence },
            cancellationToken).ConfigureAwait(false)).SingleOrDefault();

      // A nonzero indexed sequence that the database does not return is an error rather than a
      // merge with no previous change.
      if (previousChangeSequence != 0 && previousChange == null)
        throw new InvalidOperationException(
          String.Format("Sequence '{0}' not found in change log '{1}'",
          previousChangeSequence,
          publicChangeLogKey));

      // previousChange is null here only when previousChangeSequence was 0.
      return MergePublicAndPrivateChanges(baseValues, previousChange, change, maxEntityId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> UpdatePublicChangeLogIndexesAsync(
      string publicChangeLogKey,
      ChangeLogSchema schema,
      RandomSequence minExpectedChangeId,
      CancellationToken cancellationToken)
    {
      // The && chain short-circuits, so once an update returns false the later indexes are not
      // updated in this call.
      return await UpdateChangeLogIndexAsync(
        publicChangeLogKey,
        schema,
        minExpectedChangeId,
        ChangeLogEntityChangeByEntityIdIndex.Name,
        cancellationToken).ConfigureAwait(false)
        && await UpdateChangeLogIndexAsync(
        publicChangeLogKey,
        schema,
        minExpectedChangeId,
        ChangeLogEntityKeyIndex.Name,
        cancellationToken).ConfigureAwait(false)
        && await UpdateChangeLogIndexAsync(
        publicChangeLogKey,
        schema,
        minExpectedChangeId,
        ChangeLogEntityReferenceCountIndex.Name,
        cancellationToken).ConfigureAwait(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> UpdateChangeLogIndexAsync(
      string changeLogKey,
      ChangeLogSchema schema,
      RandomSequence minExpectedChangeId,
      string indexName,
      CancellationToken cancellationToken)
    {
      var lastIndexedChangeId = (await _timelineIndexService.UpdateIndexAsync(
        changeLogKey,
        schema,
        indexName,
        default(int?),
        cancellationToken).ConfigureAwait(false)).LastIndexedChangeId;

      // A null LastIndexedChangeId counts as not caught up; otherwise the index must have reached
      // at least minExpectedChangeId.
      return lastIndexedChangeId != null && lastIndexedChangeId.IsEqualOrGreaterThan(minExpectedChangeId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<Change[]> GetChanges(
      ChangeLog changeLog,
      bool isUndoChangeLog,
      RandomSequence afterChangeId,
      RandomSequence toChangeId,
      int maxChangeCount,
      CancellationToken cancellationToken)
    {
      AssertChangeQueryValid(changeLog, isUndoChangeLog, afterChangeId, toChangeId);

      Change[] result;

      if (isUndoChangeLog)
      {
        // When the undo id for the start of the committed range equals afterChangeId, there is
        // nothing further to undo.
        var latestChangeId = GetUndoChangeIdFromUndoChangeLog(changeLog, changeLog.CommitedRange.From);
        if (latestChangeId.Equals(afterChangeId))
          return new Change[0];

        var changeLogLatestChange = GetActualChangeIdFromUndoChangeLog(changeLog, afterChangeId);

        var fromSequence = changeLog.CommitedRange.From.Sequence;
        // The read includes afterChangeId's own sequence only when it maps to itself; for example,
        // an actual change at sequence 10 with a different afterChangeId reads up to 9.
        var toSequence = changeLogLatestChange.Equals(afterChangeId) ? changeLogLatestChange.Sequence : changeLogLatestChange.Sequence - 1;

        var changes = await GetChangesFromEnd(
          changeLog.ChangeLogKey,
          fromSequence,
          toSequence,
          maxChangeCount,
          cancellationToken).ConfigureAwait(false);

        // Each change becomes an undo whose id is derived from that change's own id.
        result = changes.Select(
          c => c.CreateUndo(GetUndoChangeIdFromUndoChangeLog(changeLog, c.ChangeId))).ToArray();
      }
      else
      {
        // Nothing is committed after afterChangeId, so the result is empty.
        if (changeLog.CommitedRange.To.Equals(afterChangeId))
          return new Change[0];

        // With no afterChangeId the read starts at the committed range's start; otherwise just
        // after it, e.g. sequence 41 gives 42.
        var fromSequence = afterChangeId != null ? afterChangeId.Sequence + 1 : changeLog.CommitedRange.From.Sequence;
        var toSequence = toChangeId.Sequence;

        result = await _timelineDatabase.GetChangesAsync(
          changeLog.ChangeLogKey,
          fromSequence,
          toSequence,
          maxChangeCount,
          cancellationToken).ConfigureAwait(false);
      }

      // The change log is read again after the changes, so a committed range that moved during the
      // read is checked against the query before the result is returned.
      var updatedChangeLog = await _timelineDatabase.GetChangeLogAsync(changeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);
      if (!changeLog.CommitedRange.Equals(updatedChangeLog.CommitedRange))
        AssertChangeQueryValid(updatedChangeLog, isUndoChangeLog, afterChangeId, toChangeId);

      return result;
    }
  }
}
