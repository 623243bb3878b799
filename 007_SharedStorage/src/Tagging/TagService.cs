/*
 * Records tag activities on a Tag-schema timeline by appending changes to it. Saving first
 * validates the input and requires that the report's subscription position equals the timeline's
 * last change. It then reuses or creates group and group-list entities for the tags and builds
 * activity create, update or delete changes that merge the new intervals with adjacent activities.
 * Just before writing, the report is re-read and the save is rejected if its timestamp moved; the
 * changes are then appended in one call with the current system and device information. New change
 * ids and entity ids are all derived from one shared pending change list, so the helpers must run
 * in order.
 */
namespace Shared.Storage.Tagging {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;
    using Oblatix.CyveTor.Shared;
    using Oblatix.CyveTor.Shared.DeviceInformation;
    using Oblatix.CyveTor.Shared.Helpers;
    using Oblatix.CyveTor.Shared.SystemInformation;
    using Oblatix.CyveTor.Shared.Tags;
    using CyveTor.Storage;
    using Shared.Storage.Reporting;
    using Shared.Storage.Reporting.ActivityReport;
    using Shared.Storage.Tagging.Extensions;
    using Shared.Storage.Timelines;
    using Shared.Storage.Timelines.ChangeLogs;
    using Shared.Storage.Timelines.ChangeLogs.Schema;

    /// <summary>
    /// Provides access for manipulating activities with tags.
    /// </summary>
    public class TagService {
        /// <summary>
        /// Used to load stored changes by change id and to append the new changes to the timeline.
        /// </summary>
        private readonly ITimelineService _timelineService;

        private readonly IDeviceInfoReader _deviceInfoReader;

        /// <summary>
        /// Read at the start for the existing activity, groups and group lists, and read again
        /// before writing to detect a report that changed meanwhile.
        /// </summary>
        private readonly IActivityReportDatabase _activityReportDatabase;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagService"/> class.
        /// </summary>
        /// <param name="timelineService">The timeline service.</param>
        /// <param name="deviceInfoReader">The device information reader.</param>
        /// <param name="activityReportDatabase">The activity report database.</param>
        public TagService(ITimelineService timelineService, IDeviceInfoReader deviceInfoReader, IActivityReportDatabase activityReportDatabase) {
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// Adds new tag activity or updates existing tag activity (saving notes, tag combination or time interval).
        /// </summary>
        /// <param name="timeline">The timeline of type Tag to save activities in.</param>
        /// <param name="activityReport">The activity report.</param>
        /// <param name="existingActivities">Tag activities existing in the report.</param>
        /// <param name="activityId">The activity identifier (only when updating existing activity).</param>
        /// <param name="tagCombination">The tag combination to use.</param>
        /// <param name="notes">The text of notes to use.</param>
        /// <param name="timeIntervals">Time intervals to use (only interval is needed when updating existing activity).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The result of the save operation.</returns>
        /// <remarks>If the activity can be merged with an existing one (because of the same tags, notes, and adjacent time intervals), the existing one is updated instead of creating new one.</remarks>
        public async Task<SaveTagActivityResult> SaveTagActivityAsync(Timeline timeline, Report activityReport, TagActivity[] existingActivities, int? activityId, string tagCombination, string notes, ActivityTimeInterval[] timeIntervals, CancellationToken cancellationToken) {
            AssertTagTimeline(timeline);
            if (tagCombination == null) {
                throw new ArgumentNullException("tagCombination");
            }

            if (timeIntervals == null) {
                throw new ArgumentNullException("timeIntervals");
            }

            if (timeIntervals.Length == 0) {
                throw new ArgumentException("Must specify at least one time interval.", "timeIntervals");
            }

            if (timeIntervals.Any((ti) => ti == null)) {
                throw new ArgumentException("Time interval cannot be null.", "timeIntervals");
            }

            // An update rewrites the one existing activity change, so only a single interval can
            // be applied to it.
            if (activityId != null && timeIntervals.Length > 1) {
                throw new ArgumentException("Only one time interval is allowed when updating existing activity.", "timeIntervals");
            }

            // The combination is split into single tags, for example "a b" into "a" and "b"; a
            // combination that yields no tags is rejected.
            var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination);
            if (!tags.Any()) {
                throw new ArgumentException(string.Format("Invalid tag combination: '{0}'.", tagCombination), "tagCombination");
            }

            // The report must reflect exactly the timeline's latest change. By object.Equals, a
            // null report passes only when GetLastChangeId also returns null.
            if (!object.Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId())) {
                throw new InvalidOperationException(
                    $"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                    $"Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // An unknown activity id, or one whose current change is a delete, saves nothing and
            // returns the existing activities with an empty change list.
            Change existingActivityChange = activityId != null ? await this.GetExistingActivityChangeAsync(timeline, activityId.Value, cancellationToken).ConfigureAwait(false) : null;
            if (activityId != null && existingActivityChange == null) {
                return new SaveTagActivityResult(timeline, new Change[0], existingActivities);
            }

            var changes = new List<Change>();
            // Each helper continues from the last pending change id, or from the timeline's id if
            // nothing is pending. Entity ids continue from the larger of the timeline's EntityId
            // and the highest pending entity id. Example: with EntityId 10 and new groups 11 and
            // 12 pending, the next entity id base is 12, so a new list gets 13.
            Func<RandomSequence> currentChangeId = () => changes.Any() ? changes.Last().ChangeId : timeline.GetLastChangeId();
            Func<int> currentEntityId = () => Math.Max(timeline.EntityId, (changes.Any() ? changes.Max(c => c.EntityId) : 0));
            // A group list already used by an existing activity is reused when its group names
            // match the tags under IsEqualTo with an ordinal case-insensitive comparison. Only
            // when none matches are the groups and the list looked up in the database or created.
            var tagGroupList = existingActivities.Select(a => a.GroupList).FirstOrDefault(a => a.Groups.Select(g => g.Name).ToArray().IsEqualTo(tags, (f, s) => ((string) f).Equals((string) s, StringComparison.OrdinalIgnoreCase)));
            if (tagGroupList == null) {
                TagGroup[] tagGroups = await this.GetOrCreateTagsAsync(timeline, tags, changes, currentChangeId.Invoke(), currentEntityId.Invoke(), cancellationToken).ConfigureAwait(false);
                tagGroupList = await this.GetOrCreateTagListAsync(timeline, tagGroups, changes, currentChangeId.Invoke(), currentEntityId.Invoke(), cancellationToken).ConfigureAwait(false);
            }

            TagActivity[] savedActivities = await this.SaveOrMergeWithOtherActivitiesAsync(timeline, existingActivityChange, existingActivities, tagGroupList, timeIntervals, notes, changes, currentChangeId.Invoke(), currentEntityId.Invoke(), cancellationToken).ConfigureAwait(false);
            // When no activity change results, nothing is written, and any group or group-list
            // changes built above are discarded.
            if (changes.All((c) => c.EntityType != EntityTypes.Activity)) {
                return new SaveTagActivityResult(timeline, new Change[0], savedActivities);
            }

            // Second concurrency check, placed after all reads and right before the write.
            await this.AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);

            var systemInfo = SystemInfo.Current;
            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemInformation = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            // All group, group-list and activity changes are appended in a single call.
            Timeline savedTimeline = await _timelineService.AddChangesAsync(timeline, changes, null, systemInformation, false, cancellationToken).ConfigureAwait(false);
            return new SaveTagActivityResult(savedTimeline, changes.ToArray(), savedActivities);
        }

        /// <summary>
        /// Deletes a tag activity by id (detaching the activity from tags).
        /// </summary>
        /// <param name="timeline">The timeline of type Tag to save activities in.</param>
        /// <param name="activityReport">The activity report.</param>
        /// <param name="activityId">The activity identifier to delete.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The result of the save operation.</returns>
        public async Task<DeleteTagActivityResult> DeleteTagActivityAsync(Timeline timeline, Report activityReport, int activityId, CancellationToken cancellationToken) {
            AssertTagTimeline(timeline);

            // Same up-to-date requirement as for saving.
            if (!object.Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId())) {
                throw new InvalidOperationException(
                    $"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                    $"Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            Change existingActivityChange = await this.GetExistingActivityChangeAsync(timeline, activityId, cancellationToken).ConfigureAwait(false);
            // Here the timestamp check runs before the missing-activity return, so a changed
            // report throws even when there is nothing to delete.
            await this.AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);
            if (existingActivityChange == null) {
                return new DeleteTagActivityResult(timeline, new Change[0]);
            }

            // The delete takes the id that follows the timeline's last change, because it is the
            // only change appended.
            var changes = new[] {
                existingActivityChange.CreateDelete(timeline.GetLastChangeId().Next())
            };

            var systemInfo = SystemInfo.Current;
            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemInformation = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            Timeline savedTimeline = await _timelineService.AddChangesAsync(timeline, changes, null, systemInformation, false, cancellationToken).ConfigureAwait(false);
            return new DeleteTagActivityResult(savedTimeline, changes);
        }

        /// <summary>
        /// Compares the report's Timestamp with a freshly loaded copy; if both are null they count
        /// as equal, and any other difference throws.
        /// </summary>
        private async Task AssertReportNotUpdatedAsync(string timelinePublishKey, Report report, CancellationToken cancellationToken) {
            Report reportAtEnd = await _activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);

            if (!object.Equals(report?.Timestamp, reportAtEnd?.Timestamp)) {
                throw new InvalidOperationException(
                    "Report has changed during processing. " +
                    $"Old timestamp is '{report?.Timestamp}', new timestamp is '{reportAtEnd?.Timestamp}'.");
            }
        }

        /// <summary>
        /// Resolves an activity id to its current change through the report's CurrentChangeId. It
        /// returns null when the report has no such activity or when that change is a delete.
        /// </summary>
        private async Task<Change> GetExistingActivityChangeAsync(Timeline timeline, int activityId, CancellationToken cancellationToken) {
            ActivityReportActivity activityAtStart = await _activityReportDatabase.GetActivityAsync(timeline.PublishKey, activityId, cancellationToken).ConfigureAwait(false);
            Change changeAtStart = activityAtStart != null ? (await _timelineService.GetChangesAsync(timeline.TimelineKey, new[] { activityAtStart.CurrentChangeId }, cancellationToken).ConfigureAwait(false)).Changes.First() : null;
            return changeAtStart?.ChangeType != ChangeType.Delete ? changeAtStart : null;
        }

        /// <summary>
        /// Each tag is matched case-insensitively against group Keys. An unmatched tag gets a new
        /// Group entity with name, key and a color computed from the lower-cased tag. Ids advance
        /// only in the local copies. Example: base entity 10, tags "a" (existing) and "b" (new)
        /// gives "b" entity 11. The result keeps the order of tags.
        /// </summary>
        private async Task<TagGroup[]> GetOrCreateTagsAsync(Timeline timeline, string[] tags, List<Change> changes, RandomSequence currentChangeId, int currentEntityId, CancellationToken cancellationToken) {
            var tagGroupList = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, tags, cancellationToken).ConfigureAwait(false);

            var tagGroups = new List<TagGroup>();
            foreach (string tag in tags) {
                ReportGroup existingTagGroup = tagGroupList.FirstOrDefault(t => string.Compare(t.Key, tag, StringComparison.OrdinalIgnoreCase) == 0);
                if (existingTagGroup != null) {
                    tagGroups.Add(new TagGroup(existingTagGroup.GroupId, existingTagGroup.Name, existingTagGroup.Color, existingTagGroup.SkipColor));
                }
                else {
                    currentChangeId = currentChangeId.Next();
                    currentEntityId = currentEntityId + 1;
                    var color = ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(tag.ToLowerInvariant()));
                    var change = Change.CreateNew(currentChangeId, EntityTypes.Group, currentEntityId, EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("name", tag), new KeyValuePair<string, object>("key", tag), new KeyValuePair<string, object>("color", color)));
                    changes.Add(change);
                    tagGroups.Add(new TagGroup(currentEntityId, tag, color, false));
                }
            }

            return tagGroups.ToArray();
        }

        /// <summary>
        /// In this flow, pending changes mean a group was just created. No stored list can then
        /// contain it, so the lookup by display key is skipped and a new list is made.
        /// </summary>
        private async Task<TagGroupList> GetOrCreateTagListAsync(Timeline timeline, TagGroup[] tags, List<Change> changes, RandomSequence currentChangeId, int currentEntityId, CancellationToken cancellationToken) {
            ReportGroupList existingTagListAtEnd = changes.Any()
                ? null
                : (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, new[] {TagUtil.GetDisplayKey(tags.Select(t => t.Name))}, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            if (existingTagListAtEnd != null) {
                return new TagGroupList(existingTagListAtEnd.GroupListId, existingTagListAtEnd.Color, tags);
            }

            // The new list stores only the group ids. It takes the next change and entity ids
            // after those used for the groups and has a null color.
            Change change = Change.CreateNew(currentChangeId.Next(), EntityTypes.GroupList, currentEntityId + 1, EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("groupIds", tags.Select(t => t.TagGroupId).ToArray())));
            changes.Add(change);
            return new TagGroupList(change.EntityId, null, tags);
        }

        /// <summary>
        /// Turns each interval into one activity change. Candidates to merge with share the group
        /// list and the notes, and an interval that touches one of them is widened to cover it.
        /// Neighbours that are not kept are deleted.
        /// </summary>
        private async Task<TagActivity[]> SaveOrMergeWithOtherActivitiesAsync(Timeline timeline, Change existingActivityChange, TagActivity[] existingActivities, TagGroupList tagGroupList, ActivityTimeInterval[] timeIntervals, string notes, List<Change> changes, RandomSequence currentChangeId, int currentEntityId, CancellationToken cancellationToken) {
            int? existingActivityId = existingActivityChange?.EntityId;

            RandomSequence newChangeId = currentChangeId;
            // Intervals are grouped by the offset of their start and joined within each group by
            // JoinIntervals, using CreateValidOrNull to build the results.
            var sortedTimeIntervals = timeIntervals.GroupBy((i) => i.Start.Offset).SelectMany((g) => g.JoinIntervals((i) => i.Start, (i) => i.End, ActivityTimeInterval.CreateValidOrNull)).ToArray();
            // Candidates are keyed by activity id and leave out the activity being updated. Notes
            // compare with ==, so null and empty notes do not match each other.
            var activitiesToCheckForMerge = existingActivities.Where((a) => a.GroupList.GroupListId == tagGroupList.GroupListId && a.Notes == notes && (a.ActivityId != (existingActivityId ?? default(int)) || existingActivityId == null)).ToDictionary((a) => a.ActivityId);
            var newChanges = new List<Change>();

            foreach (ActivityTimeInterval timeInterval in sortedTimeIntervals) {
                ActivityTimeInterval timeIntervalToUse = timeInterval;
                // Left neighbour: a candidate that ends exactly at this interval's start. Its
                // change comes from newChanges when this loop already rewrote it; otherwise it is
                // loaded from the timeline.
                TagActivity existingActivityAtStart = activitiesToCheckForMerge.Values.FirstOrDefault((a) => a.TimeInterval.End.EqualsExact(timeIntervalToUse.Start));
                Change changeAtStart = existingActivityAtStart != null ? newChanges.FirstOrDefault((c) => c.ChangeId.Equals(existingActivityAtStart.CurrentChangeId)) ?? (await _timelineService.GetChangesAsync(timeline.TimelineKey, new[] { existingActivityAtStart.CurrentChangeId }, cancellationToken).ConfigureAwait(false)).Changes.Single() : null;

                // Right neighbour: a candidate that starts exactly at this interval's end,
                // resolved the same way.
                TagActivity existingActivityAtEnd = activitiesToCheckForMerge.Values.FirstOrDefault((a) => a.TimeInterval.Start.EqualsExact(timeIntervalToUse.End));
                Change changeAtEnd = existingActivityAtEnd != null ? newChanges.FirstOrDefault((c) => c.ChangeId.Equals(existingActivityAtEnd.CurrentChangeId)) ?? (await _timelineService.GetChangesAsync(timeline.TimelineKey, new[] { existingActivityAtEnd.CurrentChangeId }, cancellationToken).ConfigureAwait(false)).Changes.Single() : null;

                // Preference for which change survives: the activity being updated, then the right
                // neighbour, then the left. Example: left 9–10, new 10–11, right 11–12, no update
                // id: the left is deleted and the right is updated to 9–12.
                Change existingActivityChangeToUse = existingActivityChange ?? changeAtEnd ?? changeAtStart;

                var newChangesForInterval = new List<Change>();
                if (changeAtStart != null) {
                    // Extends the start back to the left neighbour's stored start.
                    timeIntervalToUse = ActivityTimeInterval.CreateValidOrNull(ActivityTimeInterval.Get(changeAtStart.NewValues).Start, timeIntervalToUse.End);
                    if (!ReferenceEquals(existingActivityChangeToUse, changeAtStart)) {
                        newChangesForInterval.Add(changeAtStart.CreateDelete(newChangeId = newChangeId.Next()));    
                    }
                }

                if (changeAtEnd != null) {
                    // Extends the end forward to the right neighbour's stored end, after any
                    // extension from the left.
                    timeIntervalToUse = ActivityTimeInterval.CreateValidOrNull(timeIntervalToUse.Start, ActivityTimeInterval.Get(changeAtEnd.NewValues).End);
                    if (!ReferenceEquals(existingActivityChangeToUse, changeAtEnd)) {
                        newChangesForInterval.Add(changeAtEnd.CreateDelete(newChangeId = newChangeId.Next()));
                    }    
                }

                // Empty notes are passed as null, and the activity is always marked active.
                var activityValues = EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("groupListId", tagGroupList.GroupListId), timeIntervalToUse.CreateFieldValue(), new KeyValuePair<string, object>("notes", string.IsNullOrEmpty(notes) ? null : notes), new KeyValuePair<string, object>("isActive", true));
                // With no surviving change, a new Activity entity takes the next local entity id,
                // so several unmerged intervals get consecutive ids.
                var change = existingActivityChangeToUse == null ? Change.CreateNew(newChangeId = newChangeId.Next(), EntityTypes.Activity, currentEntityId = currentEntityId + 1, activityValues) : existingActivityChangeToUse.CreateUpdate(newChangeId = newChangeId.Next(), activityValues);
                // A null result from CreateUpdate adds nothing for this interval.
                if (change != null) {
                    newChangesForInterval.Add(change);
                }

                newChanges.AddRange(newChangesForInterval);
                // Candidates are refreshed so that later intervals can merge with activities
                // produced by earlier ones; deleted entities are dropped from them.
                foreach (Change c in newChangesForInterval) {
                    activitiesToCheckForMerge.Remove(c.EntityId);
                    if (c.ChangeType != ChangeType.Delete) {
                        activitiesToCheckForMerge.Add(c.EntityId, new TagActivity(c.EntityId, ActivityTimeInterval.Get(c.NewValues), tagGroupList, notes, c.ChangeId));
                    }
                }
            }

            // Squash runs on the full list for this call, and both the shared changes and the
            // saved activities below use its result.
            newChanges = newChanges.Squash().ToList();

            changes.AddRange(newChanges);

            // Result: existing activities not deleted, each replaced by its updated version from
            // the candidates, plus activities created here. The updated activity re-entered the
            // candidates when its change was applied, so it is replaced too.
            var savedActivities = existingActivities.Where((a) => !newChanges.Any((c) => c.EntityId == a.ActivityId && c.ChangeType == ChangeType.Delete)).Select((a) => activitiesToCheckForMerge.GetValueOrDefault(a.ActivityId) ?? a).
                    Concat(newChanges.Where((c) => c.ChangeType == ChangeType.Create).Select((c) => new TagActivity(c.EntityId, ActivityTimeInterval.Get(c.NewValues), tagGroupList, notes, c.ChangeId))).ToArray();

            return savedActivities;
        }

        /// <summary>
        /// Only timelines whose schema type name equals the Tag schema's are accepted.
        /// </summary>
        private static void AssertTagTimeline(Timeline timeline) {
            if (timeline == null) {
                throw new ArgumentNullException(nameof(timeline));
            }

            if (timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name) {
                throw new ArgumentException($"Invalid timeline type: '{timeline.Schema.Type.Name}'.", nameof(timeline));
            }
        }
    }
}
