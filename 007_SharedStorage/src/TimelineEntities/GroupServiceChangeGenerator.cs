/*
 * Builds arrays of Change records that describe group edits. Every method loads current group
 * changes through TimelineEntityService.GetExistingChangesAsync. Rename and folder moves turn
 * their request into per-group EntityValues and reuse UpdateGroupsAsync. Deletion places changes
 * for dependents ahead of the group deletes: group-list removals on group-list timelines,
 * otherwise deletes of related activities. New change ids come from the getNextChangeId function
 * the caller passes in.
 */
#region Using Directives

using System.Linq;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using System.Threading;
using System;
using System.Collections.Generic;
using CyveTor.Storage;
using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;

#endregion

namespace Shared.Storage.TimelineEntities
{
    public class GroupServiceChangeGenerator
    {
        #region Fields

        readonly TimelineEntityService _timelineEntityService;
        readonly IActivityReportDatabase _activityReportDatabase;
        readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;
        readonly GroupListServiceChangeGenerator _groupListServiceChangeGenerator;

        #endregion

        #region Constructors

        public GroupServiceChangeGenerator(TimelineEntityService timelineEntityService,
            IActivityReportDatabase activityReportDatabase,
            ActivityServiceChangeGenerator activityServiceChangeGenerator,
            GroupListServiceChangeGenerator groupListServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
            _groupListServiceChangeGenerator = groupListServiceChangeGenerator;
        }

        #endregion

        #region Methods

        public async Task<Change[]> UpdateGroupsAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            // The key field name is read from the timeline schema's group entity type. A value for
            // it in any entry aborts the batch before anything is loaded.
            var keyFieldName = timeline.Schema.EntityTypes[Schema.EntityTypes.Group].KeyFieldName;
            if (updatedValues.Values.Any(ev => ev.ContainsKey(keyFieldName)))
            {
                throw new InvalidOperationException("Group key updates are not supported");
            }

            // Unlike DeleteGroupsAsync, this method doesn't compare the number of loaded changes
            // with the number of requested ids.
            var groupChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, Schema.EntityTypes.Group, updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false);

            // Each loaded change's NewValues are overlaid with that group's update and then passed
            // through RemoveNullValues. Null results from CreateUpdate are filtered out, so the
            // returned array can be shorter than the loaded set.
            return groupChanges
                .Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]).RemoveNullValues()))
                .Where(c => c != null)
                .ToArray();
        }

        /// <summary>
        /// Both deleteRelatedActivities and merge go to the group-list path; the activity path uses
        /// only deleteRelatedActivities.
        /// </summary>
        public async Task<Change[]> DeleteGroupsAsync(Timeline timeline, int[] groupIds, bool deleteRelatedActivities, bool merge, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var groupChanges = (await _timelineEntityService.GetExistingChangesAsync(timeline, Schema.EntityTypes.Group, groupIds, cancellationToken).ConfigureAwait(false)).ToArray();
            // Every requested id must resolve. Otherwise the message lists the missing ones:
            // asking for 1, 2 and 3 when only 1 and 3 load gives "Groups not found: 2".
            if (groupChanges.Length != groupIds.Length)
            {
                throw new InvalidOperationException($"Groups not found: {string.Join(", ", groupIds.Except(groupChanges.Select(c => c.EntityId)))}");
            }

            var changes = new List<Change>();

            // Group-list timelines are recognised by comparing the name of the schema type's base
            // type. Their groups are detached from group lists, and no activity check is done.
            if (timeline.Schema.Type.BaseType.Name == Schema.ChangeLogSchemas.GroupList.Type.Name)
            {
                changes.AddRange(await _groupListServiceChangeGenerator.RemoveGroupsFromGroupListsAsync(timeline, groupIds, deleteRelatedActivities, merge, getNextChangeId, cancellationToken).ConfigureAwait(false));
            }
            else
            {
                // Activities are found by the timeline's publish key and the loaded group ids. Any
                // match blocks deletion unless deleteRelatedActivities is true.
                var relatedActivities = (await _activityReportDatabase.GetActivitiesByGroupIdsAsync(timeline.PublishKey, groupChanges.Select(c => c.EntityId).ToArray(), cancellationToken).ConfigureAwait(false)).ToArray();
                if (relatedActivities.Any() && !deleteRelatedActivities)
                {
                    throw new InvalidOperationException("Cannot delete group. Activities exist that reference deleted group.");
                }

                // This runs even when no activities matched, with an empty array of change ids.
                changes.AddRange(await _activityServiceChangeGenerator.DeleteActivitiesAsync(timeline, relatedActivities.Select(a => a.CurrentChangeId).ToArray(), getNextChangeId, cancellationToken).ConfigureAwait(false));
            }

            // Group deletes are appended after the dependent changes, and each draws its own id
            // from getNextChangeId in array order.
            changes.AddRange(groupChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray());

            return changes.ToArray();
        }

        public async Task<Change[]> RenameGroupAsync(Timeline timeline, int[] groupIds, string newName, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var groupChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, Schema.EntityTypes.Group, groupIds, cancellationToken).ConfigureAwait(false);

            // Each group's current name, or null when it has none, is given with newName to the
            // schema's Rename operation, so the values produced can depend on the old name.
            var updateValues = groupChanges.ToDictionary(g => g.EntityId, g => new EntityValues(Schema.Operations.ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name).Rename(g.NewValues.GetValueOrDefault<string>("name", null), newName)));

            return await UpdateGroupsAsync(timeline, updateValues, getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Change[]> ChangeGroupsFolderAsync(Timeline timeline, int[] groupIds, int? folderId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            // A null folderId skips the existence check and reaches ChangeFolder unchanged.
            if (folderId != null)
            {
                var foldersExist = await _timelineEntityService.GetExistingChangesAsync(timeline, Schema.EntityTypes.Folder, new[] { folderId.Value }, cancellationToken).ConfigureAwait(false);
                if (!foldersExist.Any())
                {
                    throw new TimelineEntityNotFoundException("Folder doesn't exist.");
                }
            }

            // One EntityValues instance is built once and mapped to every group id.
            var updateValues = new EntityValues(Schema.Operations.ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name).ChangeFolder(folderId));

            return await UpdateGroupsAsync(timeline, groupIds.ToDictionary(id => id, _ => updateValues), getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        #endregion
    }
}
