/*
 * Reads activity report data for timelines and joins each activity to the group lists, groups and
 * folders it references. Each tier is loaded from the IDs found in the tier before it: group IDs
 * come partly from group lists, and folder IDs come from groups. GetActivitiesAsync does this once
 * for a time range. EnumerateActivitiesAsync does it per database batch, with LRU caches shared
 * across batches. GetUpdatesAsync replays the timeline change log up to the report's subscription
 * position into created, updated and deleted sets. EnumerateActivitiesWithTimelinePublishKeysAsync
 * filters activities from several timelines by day, hour and group key hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using JetBrains.Annotations;
using CyveTor.Storage;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.Usage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    [UsedImplicitly]
    public partial class ActivityReader : IActivityReader
    {
        /// <summary>
        /// Supplies activities and, through EntityReportDatabase, the group lists, groups and
        /// folders; every query is keyed by a timeline publish key.
        /// </summary>
        private readonly IActivityReportDatabase _activityReportDatabase;
        /// <summary>
        /// Supplies pages of change-log entries; only GetUpdatesAsync uses it.
        /// </summary>
        private readonly ITimelineService _timelineService;

        public ActivityReader(IActivityReportDatabase activityReportDatabase, ITimelineService timelineService)
        {
            _activityReportDatabase = activityReportDatabase;
            _timelineService = timelineService;
        }

        /// <summary>
        /// Builds one result for a single timeline. Each dictionary Add throws if the database
        /// returns the same ID twice. When getAllFolders is set, the folder query gets null in
        /// place of an ID list, so it runs even when no group has a folder.
        /// </summary>
        public async Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, bool getAllFolders, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = new ActivityReaderResult();

            Dictionary<string, ActivityReportActivity[]> activities = await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, fromTime, toTime, cancellationToken).ConfigureAwait(false);

            // If the database returns no entry for this publish key, this is null and the result
            // stays empty, though the folder query below still runs when getAllFolders is set.
            var activitiesForTimeline = activities.GetValueOrDefault(timeline.PublishKey);

            activitiesForTimeline?.Each(a => result.Activities.Add(a.ActivityId, a));

            cancellationToken.ThrowIfCancellationRequested();

            // Each tier's query is skipped when there are no IDs to look up.
            int[] groupListIds = result.Activities.Values.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value).Distinct().ToArray();
            if (groupListIds.Any())
            {
                ReportGroupList[] groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken).ConfigureAwait(false);
                groupLists.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Group IDs used directly by activities are merged with the members of the loaded
            // group lists, so a group reached only through a group list is loaded too; this is why
            // group lists must be read first.
            int[] groupIds = result.Activities.Values.Where(a => a.GroupId != null).Select(a => a.GroupId.Value).Union(result.GroupLists.Values.SelectMany(gl => gl.GroupIds)).Distinct().ToArray();
            if (groupIds.Any())
            {
                ReportGroup[] groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false);
                groups.Each(g => result.Groups.Add(g.GroupId, g));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Null here means the folder query gets no ID list; otherwise only folders of loaded
            // groups are requested.
            int[] folderIds = getAllFolders ? null : result.Groups.Values.Where(g => g.FolderId != null).Select(g => g.FolderId.Value).Distinct().ToArray();
            if (folderIds is null || folderIds.Any())
            {
                ReportFolder[] folders = await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken).ConfigureAwait(false);
                folders.Each(f => result.Folders.Add(f.FolderId, f));
            }

            return result;
        }

        /// <summary>
        /// Returns what changed between lastChangeId and the report's subscription position,
        /// restricted to activities overlapping the time window. Changes are read in pages and
        /// never past the subscription position. Afterwards the group lists, groups and folders
        /// needed by the changed activities, or changed themselves, are fetched.
        /// </summary>
        public async Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime fromTime, DateTime toTime, RandomSequence lastChangeId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = new ActivityUpdateResult();

            // No report, no subscription position, or a position not beyond lastChangeId all give
            // an empty result; for example a position of 50 with lastChangeId at 50 means nothing
            // new to report.
            if (report?.SubscriptionPosition is null || report.SubscriptionPosition.Sequence <= lastChangeId.Sequence)
            {
                return result;
            }

            // Current activities in the window; a change to one of these is reported with its
            // stored state rather than the change's values.
            var activities = await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, fromTime, toTime, cancellationToken);
            var activitiesByActivityId = activities.SelectMany(kv => kv.Value).ToDictionary(a => a.ActivityId, a => a);

            // These sets hold IDs of entities changed but not deleted. A delete removes the ID
            // from its set, while a later non-delete change adds it back, and its entry in the
            // deleted list stays.
            var updatedFolderIdsToCheck = new HashSet<int>();
            var updatedGroupListIdsToCheck = new HashSet<int>();
            var updatedGroupIdsToCheck = new HashSet<int>();

            // Holds values from the first change seen for each entity: its new and old values
            // combined, with null values removed. Later changes for the same entity do not replace
            // the entry.
            var entityValuesByEntityId = new Dictionary<int, EntityValues>();

            while (true)
            {
                // Fetches up to 1,000 changes after the cursor.
                var timelineChanges = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, lastChangeId, 1_000, cancellationToken).ConfigureAwait(false);
                // The returned timeline replaces the argument, so the entity queries after the
                // loop use its publish key.
                timeline = timelineChanges.Timeline;
                // Changes past the subscription position are left for a later call.
                var changes = timelineChanges.Changes.Where(c => c.ChangeId.Sequence <= report.SubscriptionPosition.Sequence).ToArray();
                if (changes.Length == 0)
                {
                    break;
                }
                // Advances the cursor so the next page starts after the last change kept.
                lastChangeId = changes.Last().ChangeId;
                foreach (var change in changes)
                {
                    if (!entityValuesByEntityId.ContainsKey(change.EntityId))
                    {
                        entityValuesByEntityId[change.EntityId] = change.NewValues.AddOrReplaceWith(change.OldValues).RemoveNullValues();
                    }
                    if (change.EntityType == EntityTypes.Folder)
                    {
                        if (change.ChangeType == ChangeType.Delete)
                        {
                            result.DeletedFolderIds.Add(change.EntityId);
                            updatedFolderIdsToCheck.Remove(change.EntityId);
                        }
                        else
                        {
                            updatedFolderIdsToCheck.Add(change.EntityId);
                        }
                    }
                    if (change.EntityType == EntityTypes.Group)
                    {
                        if (change.ChangeType == ChangeType.Delete)
                        {
                            result.DeletedGroupIds.Add(change.EntityId);
                            updatedGroupIdsToCheck.Remove(change.EntityId);
                        }
                        else
                        {
                            updatedGroupIdsToCheck.Add(change.EntityId);
                        }
                    }
                    if (change.EntityType == EntityTypes.GroupList)
                    {
                        if (change.ChangeType == ChangeType.Delete)
                        {
                            result.DeletedGroupListIds.Add(change.EntityId);
                            updatedGroupListIdsToCheck.Remove(change.EntityId);
                        }
                        else
                        {
                            updatedGroupListIdsToCheck.Add(change.EntityId);
                        }
                    }
                    if (change.EntityType == EntityTypes.Activity)
                    {
                        // Activities still stored in the window are taken from the database
                        // regardless of change type; others are judged by their recorded values.
                        // An out-of-window one is ignored.
                        if (activitiesByActivityId.ContainsKey(change.EntityId))
                        {
                            result.CreatedOrUpdatedActivities[change.EntityId] = activitiesByActivityId[change.EntityId];
                        }
                        else if (ActivityIsWithinTime(entityValuesByEntityId[change.EntityId], fromTime, toTime))
                        {
                            // A delete cancels any earlier create or update in this run for the
                            // same activity.
                            if (change.ChangeType == ChangeType.Delete)
                            {
                                result.CreatedOrUpdatedActivities.Remove(change.EntityId);
                                result.DeletedActivityIds.Add(change.EntityId);
                            }
                            else
                            {
                                // Built from this change's new values only, so a later change for
                                // the same ID overwrites the earlier entry.
                                result.CreatedOrUpdatedActivities[change.EntityId] = ActivityReportGenerator.CreateActivity(change.ChangeId, change.EntityId, change.NewValues);
                            }
                        }
                    }
                }
                // Stops once the page reaches the timeline's last change. Changes is not empty
                // here, because the filtered array taken from it was not.
                if (Equals(timelineChanges.Timeline.GetLastChangeId(), timelineChanges.Changes.Last().ChangeId))
                {
                    break;
                }
            }

            {
                // Requests group lists of changed activities plus group lists changed in the log.
                var groupListIds = result.CreatedOrUpdatedActivities.Values.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value).Union(updatedGroupListIdsToCheck).Distinct().ToArray();
                Dictionary<int, ReportGroupList> groupListCache;
                if (groupListIds.Any())
                {
                    ReportGroupList[] groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken);
                    groupListCache = groupLists.ToDictionary(gl => gl.GroupListId);
                }
                else
                {
                    groupListCache = new Dictionary<int, ReportGroupList>();
                }

                // Collects changed group lists used by current activities, plus every group list
                // of a changed activity. Indexing the cache throws if the database did not return
                // a requested ID. Distinct works because each ID maps to a single cached instance.
                activitiesByActivityId
                    .Values
                    .Where(a => a.GroupListId != null && updatedGroupListIdsToCheck.Contains(a.GroupListId.Value))
                    .Select(a => groupListCache[a.GroupListId.Value])
                    .Union(result.CreatedOrUpdatedActivities.Values.Where(a => a.GroupListId != null).Select(a => groupListCache[a.GroupListId.Value]))
                    .Distinct()
                    .Each(gl => result.CreatedOrUpdatedGroupLists.Add(gl.GroupListId, gl));
            }

            {
                // Groups of all current activities are fetched, not only changed ones, because the
                // folder step below looks up every current activity's group in this cache.
                var groupIds = result.CreatedOrUpdatedActivities.Values.Where(a => a.GroupId != null).Select(a => a.GroupId.Value)
                    .Union(activitiesByActivityId.Values.Where(a => a.GroupId != null).Select(a => a.GroupId.Value))
                    .Union(result.CreatedOrUpdatedGroupLists.Values.SelectMany(g => g.GroupIds))
                    .Union(updatedGroupIdsToCheck)
                    .Distinct()
                    .ToArray();
                Dictionary<int, ReportGroup> groupCache;
                if (groupIds.Any())
                {
                    ReportGroup[] groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken);
                    groupCache = groups.ToDictionary(g => g.GroupId);
                }
                else
                {
                    groupCache = new Dictionary<int, ReportGroup>();
                }

                // Collects changed groups used by current activities, groups of changed activities
                // and members of changed group lists.
                activitiesByActivityId
                    .Values
                    .Where(a => a.GroupId != null && updatedGroupIdsToCheck.Contains(a.GroupId.Value))
                    .Select(a => groupCache[a.GroupId.Value])
                    .Union(result.CreatedOrUpdatedActivities.Values.Where(a => a.GroupId != null).Select(a => groupCache[a.GroupId.Value]))
                    .Union(result.CreatedOrUpdatedGroupLists.Values.SelectMany(gl => gl.GroupIds).Select(id => groupCache[id]))
                    .Distinct()
                    .Each(g => result.CreatedOrUpdatedGroups.Add(g.GroupId, g));

                // Requests folders of the collected groups plus folders changed in the log.
                var folderIds = result.CreatedOrUpdatedGroups.Values.Where(g => g.FolderId != null).Select(g => g.FolderId.Value)
                    .Union(updatedFolderIdsToCheck).Distinct().ToArray();
                Dictionary<int, ReportFolder> folderCache;
                if (folderIds.Any())
                {
                    ReportFolder[] folders = await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken);
                    folderCache = folders.ToDictionary(f => f.FolderId);
                }
                else
                {
                    folderCache = new Dictionary<int, ReportFolder>();
                }

                // Collects changed folders reached through any current activity's group, plus
                // folders of the collected groups.
                activitiesByActivityId
                    .Values
                    .Where(a => a.GroupId != null)
                    .Select(a => groupCache[a.GroupId.Value])
                    .Where(g => g.FolderId != null && updatedFolderIdsToCheck.Contains(g.FolderId.Value))
                    .Select(g => folderCache[g.FolderId.Value])
                    .Union(result.CreatedOrUpdatedGroups.Values.Where(g => g.FolderId != null).Select(g => folderCache[g.FolderId.Value]))
                    .Distinct()
                    .Each(f => result.CreatedOrUpdatedFolders.Add(f.FolderId, f));
            }

            return result;
        }

        /// <summary>
        /// Does nothing when groupKeyHashes is empty, so onBatchReady is never called. Otherwise
        /// the database reads activities from all the given timelines in batches of 1,000, and each
        /// batch passes through the filters below before reaching onBatchReady.
        /// </summary>
        public async Task EnumerateActivitiesWithTimelinePublishKeysAsync(Timeline[] timelines, DateTime fromTime, DateTime toTime, [NotNull] string[] groupKeyHashes, int shiftDayStart, UsageSingleGetDetailsQuery query, Func<ActivityReaderWithTimelinePublishKeyResult[], CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (groupKeyHashes.Length > 0)
            {
                await _activityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync(timelines.Select(t => t.PublishKey).ToArray(), fromTime, toTime, 1_000, onActivities, cancellationToken).ConfigureAwait(false);
            }

            async Task onActivities([NotNull] [ItemNotNull] IReadOnlyList<ActivityReportActivityWithTimelinePublishKey> activities, CancellationToken ct)
            {
                // Activities without a group can never match a group key hash, so they are dropped
                // first.
                var activitiesWithGroupId = activities.Where(a => a.ActivityReportActivity.GroupId != null).ToArray();

                // Distinct timeline and group pairs of activities that pass the day-of-week and
                // hour filters, grouped per timeline, so each timeline needs one group query per
                // batch.
                var activitiesByTimeline = activitiesWithGroupId.Where(a => IsWithinDayOfWeek(a.ActivityReportActivity, query, shiftDayStart) && IsWithinHourOfDay(a.ActivityReportActivity, query)).Select(x => new { TimelinePublishKey = x.TimelinePublishKey, GroupId = x.ActivityReportActivity.GroupId }).Distinct().GroupBy(x => x.TimelinePublishKey, x => x.GroupId.Value);
                var groupsByTimeline = new Dictionary<string, Dictionary<int, ReportGroup>>();
                foreach (var groupByTimeline in activitiesByTimeline)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(groupByTimeline.Key, groupByTimeline.ToArray(), cancellationToken).ConfigureAwait(false);
                    // Keeps only groups whose hashed key appears in groupKeyHashes; unmatched
                    // groups are left out of the timeline's dictionary.
                    groupsByTimeline[groupByTimeline.Key] = groups.Where(g => groupKeyHashes.Contains(ReportHelper.CreateKeyHash(g.Key))).ToDictionary(g => g.GroupId);
                }

                // The same day and hour filters come first, and && stops early, so the dictionary
                // lookup is reached only for timelines that were given an entry above. A missing
                // group means its key hash did not match.
                var matchedActivities = activitiesWithGroupId.Where(a => IsWithinDayOfWeek(a.ActivityReportActivity, query, shiftDayStart) && IsWithinHourOfDay(a.ActivityReportActivity, query) && groupsByTimeline[a.TimelinePublishKey].GetValueOrDefault(a.ActivityReportActivity.GroupId.Value) != null).Select(
                    a => new ActivityReaderWithTimelinePublishKeyResult
                    {
                        TimelinePublishKey = a.TimelinePublishKey, ActivityReportActivity = a.ActivityReportActivity,
                        ActivityReportGroup = (groupsByTimeline[a.TimelinePublishKey].GetValueOrDefault(a.ActivityReportActivity.GroupId.Value))
                    });

                // Sends the batch even when no activity matched, as an empty array.
                await onBatchReady(matchedActivities.ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True when the activity's interval overlaps the window. Both comparisons are strict, so
        /// an activity from 10:00 to 11:00 is excluded from a window starting at 11:00.
        /// </summary>
        private bool ActivityIsWithinTime(EntityValues entityValues, DateTime fromTime, DateTime toTime)
        {
            var timeInterval = entityValues.GetActivityTimeInterval();
            return timeInterval.StartLocal < toTime && timeInterval.EndLocal > fromTime;
        }

        /// <summary>
        /// Streams a timeline's activities in batches of 1,000 and passes onBatchReady one fully
        /// joined result per batch. Three LRU caches of 1,000 entries each live for the whole
        /// enumeration, so an entity shared by several batches is usually fetched once. An entry
        /// evicted from a cache is fetched again when needed.
        /// </summary>
        public async Task EnumerateActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, Func<ActivityReaderResult, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var groupCache = new LruCache<int, ReportGroup>(1_000);
            var groupListCache = new LruCache<int, ReportGroupList>(1_000);
            var folderCache = new LruCache<int, ReportFolder>(1_000);

            await _activityReportDatabase.EnumerateActivitiesAsync(timeline.PublishKey, fromTime, toTime, 1_000, onActivities, cancellationToken).ConfigureAwait(false);

            async Task onActivities(IReadOnlyList<ActivityReportActivity> activities, CancellationToken ct)
            {
                // Each batch gets a new result, so entities repeat in every batch that references
                // them.
                var result = new ActivityReaderResult();

                activities.Each(a => result.Activities.Add(a.ActivityId, a));

                cancellationToken.ThrowIfCancellationRequested();

                {
                    int[] groupListIds = result.Activities.Values.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value).Distinct().ToArray();

                    // Cache hits are placed into the result first.
                    groupListIds.Select(groupListCache.GetValueOrDefault).Where(gl => gl != null).Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

                    // Only IDs missing from the cache are sent to the database.
                    groupListIds = groupListIds.Where(id => !result.GroupLists.ContainsKey(id)).ToArray();

                    if (groupListIds.Any())
                    {
                        ReportGroupList[] groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken).ConfigureAwait(false);
                        groupLists.Each(
                            gl =>
                            {
                                // Newly fetched entities go into the cache for later batches as
                                // well as into this result.
                                groupListCache.Add(gl.GroupListId, gl);
                                result.GroupLists.Add(gl.GroupListId, gl);
                            });
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                {
                    // Group IDs come from this batch's activities and from the members of its
                    // group lists.
                    int[] groupIds = result.Activities.Values.Where(a => a.GroupId != null).Select(a => a.GroupId.Value).Union(result.GroupLists.Values.SelectMany(gl => gl.GroupIds)).Distinct()
                        .ToArray();

                    groupIds.Select(groupCache.GetValueOrDefault).Where(g => g != null).Each(g => result.Groups.Add(g.GroupId, g));

                    groupIds = groupIds.Where(id => !result.Groups.ContainsKey(id)).ToArray();

                    if (groupIds.Any())
                    {
                        ReportGroup[] groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false);
                        groups.Each(
                            g =>
                            {
                                groupCache.Add(g.GroupId, g);
                                result.Groups.Add(g.GroupId, g);
                            });
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                {
                    // Folder IDs come only from the groups loaded for this batch.
                    int[] folderIds = result.Groups.Values.Where(g => g.FolderId != null).Select(g => g.FolderId.Value).Distinct().ToArray();

                    folderIds.Select(folderCache.GetValueOrDefault).Where(f => f != null).Each(f => result.Folders.Add(f.FolderId, f));

                    folderIds = folderIds.Where(id => !result.Folders.ContainsKey(id)).ToArray();

                    if (folderIds.Any())
                    {
                        ReportFolder[] folders = await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken).ConfigureAwait(false);
                        folders.Each(
                            f =>
                            {
                                folderCache.Add(f.FolderId, f);
                                result.Folders.Add(f.FolderId, f);
                            });
                    }
                }

                // Awaited, so the next batch is handled only after the callback finishes with this
                // one.
                await onBatchReady(result, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
