/*
 * Looks up stored changes for a timeline in three ways: reading the tail of a change log backward,
 * fetching an entity's current change through the entity key view, and fetching a batch of changes
 * by id. The batch lookup checks the private change log's committed range before the public one.
 * It can also unlock a locked public change log, save the timeline and publish a saved event.
 * Every read goes through _timelineDatabase, and timelines come from GetTimelineAsync, checked by
 * AssertTimelineExists before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using CyveTor.Storage.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public partial class TimelineService : ITimelineService
    {
        /// <summary>
        /// Collects up to maxChangeCount changes ending at toSequence, stepping backward toward
        /// fromSequence so that missing sequences are made up from earlier windows. Example: from
        /// 1, to 100, max 10 reads 91..100 first. If 7 rows come back, the next window ends at 90
        /// and starts at max(1, 91-10+7)=88, asking for the 3 still missing.
        /// </summary>
        private async Task<Change[]> GetChangesFromEnd(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            IEnumerable<Change> changeLogRows = Enumerable.Empty<Change>();
            int startChangeSequence = Math.Max(fromSequence, toSequence - maxChangeCount + 1);
            int endChangeSequence = toSequence;
            int foundChanges = 0;
            // Ends when enough rows are found or once the window that starts at fromSequence has
            // been read.
            while (foundChanges < maxChangeCount)
            {
                var changeLogs = await _timelineDatabase.GetChangesAsync(changeLogKey,
                    startChangeSequence,
                    endChangeSequence,
                    maxChangeCount - foundChanges,
                    cancellationToken).ConfigureAwait(false);
                changeLogRows = changeLogRows.Concat(changeLogs);
                foundChanges += changeLogs.Length;
                if (startChangeSequence == fromSequence)
                {
                    break;
                }
                else
                {
                    endChangeSequence = startChangeSequence - 1;
                    // The new window is only as wide as the count still missing, and it is clamped
                    // to fromSequence.
                    startChangeSequence = Math.Max(fromSequence, startChangeSequence - maxChangeCount + foundChanges);
                }
            }
            // The accumulated rows from all windows are reversed as one sequence before returning.
            return changeLogRows.Reverse().ToArray();
        }

        /// <summary>
        /// If the public change log holds a lock key, the key must match; the timeline is then
        /// saved with that log unlocked. Otherwise the loaded timeline is returned unchanged.
        /// </summary>
        private async Task<Timeline> WithTimelineAndRetryLoopAsync(string timelineKey, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            if (timeline.PublicChangeLog.ChangeLogLockKey == null)
            {
                return timeline;
            }
            AssertPublicChangeLogLockKey(timeline, publicChangeLogLockKey);
            var toTimeline = await SaveTimelineAsync(timeline, timeline.SetPublicChangeLog(timeline.PublicChangeLog.UnlockChangeLog()), null, null, cancellationToken, null, null).ConfigureAwait(false);
            // Published only after the save completes, carrying both the timeline before the
            // change and the saved one.
            _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, toTimeline));
            return toTimeline;
        }

        public async Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            var entityKeyViewItem = await GetEntityKeyViewItemByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);
            // Null when the entity key has no view item; Item2 carries the entity id.
            return entityKeyViewItem?.Item2.EntityId;
        }

        private async Task<Change> GetChangeByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            var entityKeyViewItem = await GetEntityKeyViewItemByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);
            if (entityKeyViewItem == null)
                return null;

            // Reads exactly one sequence, the entity's current one, from the change log named by
            // Item1.
            var changes = await _timelineDatabase.GetChangesAsync(entityKeyViewItem.Item1.ChangeLogKey,
                entityKeyViewItem.Item2.CurrentChangeSequence,
                entityKeyViewItem.Item2.CurrentChangeSequence,
                1,
                cancellationToken).ConfigureAwait(false);
            return changes.FirstOrDefault();
        }

        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, IEnumerable<RandomSequence> changeIds, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            var changeIdArray = changeIds.ToArray();
            if (changeIdArray.Length == 0)
                return new TimelineChanges(timeline, new Change[0]);//No need to hit the database

            // Keyed by change id; the public lookup skips ids already found here, so each id comes
            // from at most one log.
            Dictionary<RandomSequence, Change> _foundChanges = new Dictionary<RandomSequence, Change>();
            if (timeline.PrivateChangeLog != null && timeline.PrivateChangeLog.CommitedRange != null)
            {
                var privateChangeIds =
                    changeIdArray.Where(id => timeline.PrivateChangeLog.CommitedRange.IsChangeInRange(id)).ToHashSet();

                if (privateChangeIds.Count > 0)
                {
                    var changesForAlreadyMigratedViews =
                        await
                            _timelineDatabase.GetChangesAsync(timeline.PrivateChangeLogKey,
                                privateChangeIds.Select(id => id.Sequence), cancellationToken).ConfigureAwait(false);
                    // Only the Sequence part was sent to the database, so rows are matched back
                    // against the full requested ids.
                    changesForAlreadyMigratedViews.Where(c => privateChangeIds.Contains(c.ChangeId)).Each(c => _foundChanges.Add(c.ChangeId, c));
                }
            }
            // The public log is queried only while some requested ids remain unfound.
            if (_foundChanges.Count < changeIdArray.Length && timeline.PublicChangeLog.CommitedRange != null)
            {
                var publicChangeIds = changeIdArray.Where(id => !_foundChanges.ContainsKey(id) && timeline.PublicChangeLog.CommitedRange.IsChangeInRange(id)).ToHashSet();
                if (publicChangeIds.Count > 0)
                {
                    var changes = await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLogKey, publicChangeIds.Select(id => id.Sequence), cancellationToken).ConfigureAwait(false);
                    changes.Where(c => publicChangeIds.Contains(c.ChangeId)).Each(c => _foundChanges.Add(c.ChangeId, c));
                }
            }
            // Ids outside both committed ranges, or not stored, are simply absent; the result
            // follows dictionary order, not request order.
            return new TimelineChanges(timeline, _foundChanges.Values.ToArray());
        }
    }
}
