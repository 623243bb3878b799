using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.TimelineEntities
{
    public class GroupListServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public GroupListServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// Takes the groups out of every group list holding them. A list left with no group is
        /// deleted; when activities still point to it they are deleted too if allowed, else the
        /// call fails. With merge, a list left with the same groups as another list is deleted as
        /// well and its activities move to that list.
        /// </summary>
        public async Task<Change[]> RemoveGroupsFromGroupListsAsync(Timeline timeline, int[] groupIds, bool deleteRelatedActivities, bool merge, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var reportGroupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            var affectedIds = reportGroupLists.Where(gl => gl.GroupIds.Intersect(groupIds).Any()).Select(gl => gl.GroupListId).ToArray();
            var groupListChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.GroupList, affectedIds, cancellationToken).ConfigureAwait(false);
            var remainingGroupIdsByList = reportGroupLists
                .Where(gl => !affectedIds.Contains(gl.GroupListId))
                .ToDictionary(gl => gl.GroupListId, gl => gl.GroupIds.OrderBy(id => id).ToArray());

            var changes = new List<Change>();
            foreach (var groupListChange in groupListChanges)
            {
                var remainingGroupIds = groupListChange.NewValues.GetArrayOrDefault<int>("groupIds", new int[0]).Except(groupIds).OrderBy(id => id).ToArray();
                var sameList = merge ? remainingGroupIdsByList.FirstOrDefault(kv => kv.Value.SequenceEqual(remainingGroupIds)) : default(KeyValuePair<int, int[]>);
                if (remainingGroupIds.Length > 0 && sameList.Value == null)
                {
                    changes.Add(groupListChange.CreateUpdate(getNextChangeId, groupListChange.NewValues.AddOrReplaceWith(new[] { new KeyValuePair<string, object>("groupIds", remainingGroupIds) })));
                    remainingGroupIdsByList[groupListChange.EntityId] = remainingGroupIds;
                    continue;
                }

                var activities = (await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, null, null, cancellationToken).ConfigureAwait(false))
                    .SelectMany(kv => kv.Value)
                    .Where(a => a.GroupListId == groupListChange.EntityId)
                    .ToArray();
                var activityChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, activities.Select(a => a.CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);
                if (sameList.Value != null)
                {
                    changes.AddRange(activityChanges.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(new[] { new KeyValuePair<string, object>("groupListId", sameList.Key) }))));
                }
                else if (activityChanges.Length > 0)
                {
                    if (!deleteRelatedActivities)
                        throw new InvalidOperationException("Cannot delete group. Activities exist that reference deleted group.");
                    changes.AddRange(activityChanges.Select(c => c.CreateDelete(getNextChangeId())));
                }
                changes.Add(groupListChange.CreateDelete(getNextChangeId()));
            }
            return changes.Where(c => c != null).ToArray();
        }
    }
}
