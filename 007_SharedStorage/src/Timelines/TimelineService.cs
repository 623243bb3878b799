/*
 * Applies incoming changes to a timeline and reads ranges of its changes back out, persisting each
 * update through SaveTimelineAsync. Activity updates go through AddChanges, record the system
 * environment and device update state, then save. Public change log updates append to the public
 * log, set its lock and remove the same changes from the private log. Preparing private changes
 * may first merge public changes into the private log, while loading public changes only reads.
 * After every save a TimelineSavedEvent is pushed to _timelineChangesSavedEventSubject. The
 * timeline from before the save is kept for that event, because each Set call's result is
 * reassigned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public partial class TimelineService : ITimelineService
    {
        public async Task<Timeline> ApplyActivityUpdateAsync(
            Timeline timeline,
            DeviceUpdateState deviceUpdateState,
            IDictionary<int, string> sourceIdMap,
            IEnumerable<Change> changes,
            TimelinePropertyUpdates propertyUpdates,
            Oblatix.CyveTor.Shared.SystemInformation.SystemEnvironment environment,
            bool isEnvironmentHome,
            CancellationToken cancellationToken)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException("timeline");
            }
            // These four checks require deviceUpdateState and sourceIdMap to be given exactly when
            // UpdateProtocol is Activities, and to be null for any other protocol.
            if (deviceUpdateState != null && timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
            {
                throw new ArgumentException(
                    String.Format("Timeline {0} ({1}) is not legacy.", timeline.Schema.Type.Name, timeline.TimelineKey),
                    "deviceUpdateState");
            }
            if (sourceIdMap != null && timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
            {
                throw new ArgumentException(
                    String.Format("Timeline {0} ({1}) is not legacy.", timeline.Schema.Type.Name, timeline.TimelineKey),
                    "sourceIdMap");
            }
            if (deviceUpdateState == null && timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
            {
                throw new ArgumentException(
                    String.Format("Timeline {0} ({1}) must have device update state.",
                        timeline.Schema.Type.Name, timeline.TimelineKey),
                    "deviceUpdateState");
            }
            if (sourceIdMap == null && timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
            {
                throw new ArgumentException(
                    String.Format("Timeline {0} ({1}) must have source id map.",
                        timeline.Schema.Type.Name, timeline.TimelineKey),
                    "sourceIdMap");
            }

            var timelineBeforeSave = timeline;

            // Changes are ordered by sequence and materialized once, so AddChanges and the saved
            // event see the same ascending array. A null changes sequence fails here in OrderBy.
            var sortedChanges = changes.OrderBy(c => c.ChangeId.Sequence).ToArray();

            Dictionary<string, Change[]> changeLogChanges;
            EntitySourceMapEntry[] deletedEntitySourceMapEntries;
            EntitySourceMapEntry[] modifiedEntitySourceMapEntries;
            // AddChanges returns the updated timeline and, through the out parameters, the changes
            // grouped per change log key plus the source map entries to delete and modify, which
            // are all handed to SaveTimelineAsync.
            var newTimeline = AddChanges(timeline, sortedChanges, sourceIdMap, out changeLogChanges, out deletedEntitySourceMapEntries,
                out modifiedEntitySourceMapEntries);

            // The environment is written before the timeline is saved, so it is stored even if the
            // later save fails.
            await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(
                environment, cancellationToken).ConfigureAwait(false);

            if (isEnvironmentHome)
            {
                // The timeline takes the environment's id only when this is the home environment,
                // the id is non-null and it differs from the current one.
                if (environment?.EnvironmentId != null && newTimeline.EnvironmentId != environment.EnvironmentId)
                {
                    newTimeline = newTimeline.SetEnvironmentId(environment.EnvironmentId);
                }
            }

            newTimeline = newTimeline.SetLastUpdate(TimelineLastUpdate.CreateNow(environment));
            newTimeline = newTimeline.SetDeviceUpdateState(deviceUpdateState);
            newTimeline = ApplyPropertyUpdates(newTimeline, propertyUpdates);

            var timelineAfterSave = await SaveTimelineAsync(
                timeline,
                newTimeline,
                changeLogChanges,
                null,
                cancellationToken,
                deletedEntitySourceMapEntries,
                modifiedEntitySourceMapEntries).ConfigureAwait(false);
            // The event's last change id comes from the timeline before the changes were added, so
            // subscribers get the point the sorted changes follow. It is null when no changes
            // arrived.
            _timelineChangesSavedEventSubject.OnNext(
                new TimelineSavedEvent(
                    timelineBeforeSave, timelineAfterSave, sortedChanges,
                    sortedChanges.Any() ? timeline.GetLastChangeId() : null));

            return timelineAfterSave;
        }

        public async Task<Timeline> ApplyPublicChangeLogUpdateAsync(
            Timeline timeline,
            IEnumerable<Change> changes,
            string publicChangeLogLockKey,
            TimelinePropertyUpdates propertyUpdates,
            CancellationToken cancellationToken)
        {
            // The empty check runs before the null check, so a null timeline with no changes
            // throws InvalidOperationException, not ArgumentNullException.
            var sortedChanges = changes.OrderBy(c => c.ChangeId.Sequence).ToArray();
            if (!sortedChanges.Any())
            {
                throw new InvalidOperationException("No changes");
            }
            if (timeline == null)
            {
                throw new ArgumentNullException("timeline");
            }
            var timelineBeforeSave = timeline;

            // The lock key is checked before anything is modified, so a failed assertion leaves
            // the timeline untouched.
            AssertPublicChangeLogLockKey(timeline, publicChangeLogLockKey);

            timeline = timeline.SetPublicChangeLog(
                timeline.PublicChangeLog.AddChanges(sortedChanges));

            // A null lock key unlocks the public log after the append; any other key locks it
            // under that key.
            timeline = timeline.SetPublicChangeLog(publicChangeLogLockKey == null
                ? timeline.PublicChangeLog.UnlockChangeLog()
                : timeline.PublicChangeLog.LockChangeLog(publicChangeLogLockKey));

            // Changes that are now public are taken out of the private log before saving.
            timeline = await RemoveChangesFromPrivateChangeLogAsync(timeline, sortedChanges, cancellationToken)
                .ConfigureAwait(false);

            var changelogChanges = new Dictionary<string, Change[]>
            {
                {timeline.PublicChangeLogKey, sortedChanges}
            };

            timeline = ApplyPropertyUpdates(timeline, propertyUpdates);

            var timelineAfterSave = await SaveTimelineAsync(
                timelineBeforeSave,
                timeline,
                changelogChanges,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            Change[] changes2;
            RandomSequence neverChanges;
            // This decides which changes subscribers are told about. If a committed private range
            // remains after the save, none are reported. If none existed before, all are reported,
            // following the public log's previous end.
            if (timelineAfterSave.PrivateChangeLog?.CommitedRange != null)
            {
                changes2 = new Change[0];
                neverChanges = null;
            }
            else if (timelineBeforeSave.PrivateChangeLog?.CommitedRange == null)
            {
                changes2 = sortedChanges;
                neverChanges = timelineBeforeSave.PublicChangeLog.CommitedRange?.To;
            }
            else
            {
                // SkipWhile depends on the ascending sort. For example, with a private range
                // ending at sequence 5 and incoming sequences 4, 5, 6, 7, only 6 and 7 are
                // reported, following the old private end. If nothing remains, neverChanges is
                // null.
                changes2 = sortedChanges.SkipWhile(
                    c =>
                    c.ChangeId.Sequence <=
                    timelineBeforeSave.PrivateChangeLog.CommitedRange.To.Sequence).ToArray();
                neverChanges = changes2.Any() ? timelineBeforeSave.PrivateChangeLog.CommitedRange.To : null;
            }

            _timelineChangesSavedEventSubject.OnNext(
                new TimelineSavedEvent(timelineBeforeSave, timelineAfterSave, changes2, neverChanges));

            return timelineAfterSave;
        }

        public async Task<TimelineChanges> PreparePrivateChangesAsync(
            Timeline timeline,
            int maxChangeCount,
            CancellationToken cancellationToken)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException("timeline");
            }
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException("Cannot prepare private changes on timeline master.");
            }

            // With no committed private range the timeline is returned unchanged with an empty
            // change list and nothing is saved.
            if (timeline.PrivateChangeLog.CommitedRange == null)
            {
                // No private changes sent before.
                return new TimelineChanges(timeline, new Change[] { });
            }

            // object.Equals treats two nulls as equal, so this also matches an empty public log
            // with a private log that continues from nothing. The private range is then read
            // directly, capped at maxChangeCount.
            if (object.Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To))
            {
                // Found similar private changes, changes can be returned.
                var changes = await _timelineDatabase.GetChangesAsync(
                    timeline.PrivateChangeLogKey,
                    timeline.PrivateChangeLog.CommitedRange.From.Sequence,
                    timeline.PrivateChangeLog.CommitedRange.To.Sequence,
                    maxChangeCount,
                    cancellationToken).ConfigureAwait(false);

                return new TimelineChanges(timeline, changes);
            }

            // There are some public changes that private changes do not contain.
            // Public changes must be appended and then subsequent private changes returned.
            var tuple = await MergePrivateAndPublicChangeLogs(timeline, maxChangeCount, cancellationToken)
                .ConfigureAwait(false);

            var timelineAfterSave = await SaveTimelineAsync(
                timeline,
                tuple.Item1,
                null,
                null,
                cancellationToken).ConfigureAwait(false);

            _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, timelineAfterSave));

            // The returned changes are paired with the saved timeline, not the unsaved merge
            // result.
            return new TimelineChanges(timelineAfterSave, tuple.Item2);
        }

        public async Task<TimelineChanges> LoadPublicChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);
            // A caller already at the public log's end, or an empty log with no starting id, gets
            // an empty result without any database read.
            if ((timeline.PublicChangeLog.CommitedRange != null &&
                    timeline.PublicChangeLog.CommitedRange.To.Equals(afterChangeId))
                || (timeline.PublicChangeLog.CommitedRange == null && afterChangeId == null))
            {
                return new TimelineChanges(timeline, new Change[0]);
            }

            // A starting id that the public log does not contain is reported as a
            // DBConcurrencyException.
            if (afterChangeId != null)
            {
                // We need to check if change log contains
                // change with specified change id.
                if (!await ChangeLogContainsChangeAsync(
                    timeline.PublicChangeLog,
                    afterChangeId,
                    false,
                    cancellationToken).ConfigureAwait(false))
                {
                    // Change does not exist in this timeline.
                    throw new DBConcurrencyException("Public change log does not contain change.");
                }
            }

            // Reached with a non-null afterChangeId that passed the containment check while the
            // public log has no committed range, so there is nothing to read.
            if (timeline.PublicChangeLog.CommitedRange == null)
            {
                return new TimelineChanges(timeline, new Change[0]);
            }

            // Reading starts at the range's first sequence when no id is given, otherwise just
            // past it. For example, afterChangeId at sequence 10 reads 11 through the range end,
            // at most maxChangeCount changes.
            var changes = await _timelineDatabase.GetChangesAsync(
                timeline.PublicChangeLogKey,
                afterChangeId == null ? timeline.PublicChangeLog.CommitedRange.From.Sequence : afterChangeId.Sequence + 1,
                timeline.PublicChangeLog.CommitedRange.To.Sequence,
                maxChangeCount,
                cancellationToken).ConfigureAwait(false);
            return new TimelineChanges(timeline, changes);
        }
    }
}
