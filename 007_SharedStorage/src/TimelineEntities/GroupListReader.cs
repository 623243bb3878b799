/*
 * Reads group lists from the activity report database into a GroupListReaderResult, optionally
 * waiting for the timeline's activity report first. The four public overloads differ only in how
 * the lists are selected: all of them, by id, by key, or by contained group ids. Every overload
 * then fills in the groups those lists reference and, from those groups, the folders they sit in.
 * The result therefore holds three id-keyed dictionaries that can be cross-referenced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>
    /// Used to read group lists, groups and folders using an activity report queries
    /// </summary>
    public class GroupListReader
    {
        /// <summary>
        /// Used only to wait for the activity report before reading.
        /// </summary>
        private readonly TimelineEntityService _timelineEntityService;
        /// <summary>
        /// Supplies every group list, group and folder read.
        /// </summary>
        private readonly IActivityReportDatabase _activityReportDatabase;

        public GroupListReader(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
        }
        
        /// <summary>
        /// With waitForReport false, the method reads whatever the report currently holds.
        /// </summary>
        public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, bool waitForReport, CancellationToken cancellationToken)
        {
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            var result = new GroupListReaderResult();

            var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            // Dictionary.Add throws if the query returns two lists with the same GroupListId.
            groupLists.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

            await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

            return result;
        }
        
        public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, int[] groupListIds, bool waitForReport, CancellationToken cancellationToken)
        {
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            var result = new GroupListReaderResult();

            var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken).ConfigureAwait(false);
            // Same flow as the overload above, restricted to the given list ids.
            groupLists.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

            await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

            return result;
        }
        
        public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, string[] groupListKeys, bool waitForReport, CancellationToken cancellationToken)
        {
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            var result = new GroupListReaderResult();

            var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListKeys, cancellationToken).ConfigureAwait(false);
            // Same flow again, with lists selected by key; the result is still keyed by
            // GroupListId.
            groupLists.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

            await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

            return result;
        }
        
        /// <summary>
        /// The result holds every group of the returned lists, not only the ids passed in.
        /// </summary>
        public async Task<GroupListReaderResult> GetGroupListsContainingGroupIdsAsync(Timeline timeline, int[] groupIds, bool waitForReport, CancellationToken cancellationToken)
        {
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            var result = new GroupListReaderResult();

            var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false);
            groupLists.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

            await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Collects group ids across all lists without duplicates; for example, lists [10, 11] and
        /// [11, 12] give 10, 11, 12. When no list has groups, neither groups nor folders are
        /// queried, so both dictionaries stay empty.
        /// </summary>
        private async Task AddGroupsToResultAsync(string timelinePublishKey, GroupListReaderResult result, CancellationToken cancellationToken)
        {
            var groupIds = result.GroupLists.Values.SelectMany(gl => gl.GroupIds).Distinct().ToArray();
            if (groupIds.Any())
            {
                var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timelinePublishKey, groupIds, cancellationToken).ConfigureAwait(false);
                groups.Each(g => result.Groups.Add(g.GroupId, g));

                // Folders are looked up only after Groups is filled, because folder ids come from
                // the groups.
                await AddFoldersToResultAsync(timelinePublishKey, result, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task AddFoldersToResultAsync(string timelinePublishKey, GroupListReaderResult result, CancellationToken cancellationToken)
        {
            // Groups with no FolderId are skipped; for example, groups in folders 5, 5 and none
            // lead to one query for folder 5.
            var folderIds = result.Groups.Values
                .Where(g => g.FolderId != null)
                .Select(g => g.FolderId.Value)
                .Distinct()
                .ToArray();

            if (folderIds.Any())
            {
                var folders = await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timelinePublishKey, folderIds, cancellationToken).ConfigureAwait(false);
                folders.Each(f => result.Folders.Add(f.FolderId, f));
            }
        }
    }

    /// <summary>
    /// Filled by GroupListReader; the dictionaries start empty and are keyed by GroupId,
    /// GroupListId and FolderId.
    /// </summary>
    public class GroupListReaderResult
    {
        public IDictionary<int, ReportGroup> Groups { get; } = new Dictionary<int, ReportGroup>();
        public IDictionary<int, ReportGroupList> GroupLists { get; } = new Dictionary<int, ReportGroupList>();
        public IDictionary<int, ReportFolder> Folders { get; } = new Dictionary<int, ReportFolder>();
    }
}
