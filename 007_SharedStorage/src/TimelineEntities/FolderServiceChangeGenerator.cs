/*
 * Builds folder change-log entries for a timeline without applying them: each public method
 * returns a Change array for the caller to persist. Creating and updating folders are checked
 * against existing entities through TimelineEntityService, and a clash throws
 * TimelineEntityAlreadyExistsException. Deleting a folder first generates updates that detach its
 * groups, which are found through the activity report database, and then the folder delete itself.
 * Renaming goes through the update path, so it gets the same duplicate check.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using DocumentTracking = Oblatix.CyveTor.Shared.DocumentTracking;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.TimelineEntities
{
    public class FolderServiceChangeGenerator
    {
        /// <summary>
        /// Supplies current folder and group changes and the duplicate-key lookup.
        /// </summary>
        private readonly TimelineEntityService _timelineEntityService;
        /// <summary>
        /// Only used to find the groups that point at a folder when that folder is deleted.
        /// </summary>
        private readonly IActivityReportDatabase _activityReportDatabase;

        public FolderServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// Draws one change id and one entity id from the supplied generators, even when the folder
        /// then turns out to be a duplicate and the method throws.
        /// </summary>
        public async Task<Change[]> CreateFolderAsync(Timeline timeline, string folderName, string color, System.Func<CyveTor.Storage.RandomSequence> getNextChangeId, System.Func<int> getNextEntityId, CancellationToken cancellationToken)
        {
            var createTagChange = Change.CreateNew(getNextChangeId(), EntityTypes.Folder, getNextEntityId(), CreateFolderValues(folderName, color));

            // A non-null result means another entity already has the same key, so the method
            // throws and returns nothing.
            var existingTagId = await _timelineEntityService.GetDuplicateKeyEntityIdAsync(timeline, createTagChange, cancellationToken).ConfigureAwait(false);
            if (existingTagId != null)
            {
                throw new TimelineEntityAlreadyExistsException("Folder already exists.");
            }

            var folderChanges = new[] { createTagChange };

            return folderChanges;
        }

        /// <summary>
        /// Only folders that already exist are updated: ids with no current change are skipped, and
        /// an empty array is returned when none exist.
        /// </summary>
        public async Task<Change[]> UpdateFoldersAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, System.Func<CyveTor.Storage.RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var folderChanges = await GetExistingFolderChangesAsync(timeline, updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false);

            if (!folderChanges.Any())
            {
                return new Change[0];
            }

            // Each folder's current values are combined with its entry in updatedValues, and null
            // values are stripped before the update is created. Updates for which CreateUpdate
            // returns null are dropped. Indexing updatedValues by EntityId always finds an entry
            // because the folders were looked up from its own keys.
            var folderUpdates = folderChanges.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]).RemoveNullValues())).Where(c => c != null).ToArray();

            // Checks run one at a time and the first clash throws, so either every update is
            // returned or none is.
            foreach (var folderUpdate in folderUpdates)
            {
                var existingTagId = await _timelineEntityService.GetDuplicateKeyEntityIdAsync(timeline, folderUpdate, cancellationToken).ConfigureAwait(false);
                if (existingTagId != null)
                {
                    throw new TimelineEntityAlreadyExistsException("Folder already exists.");
                }
            }

            return folderUpdates;
        }

        /// <summary>
        /// Returns an empty array when the folder does not exist.
        /// </summary>
        public async Task<Change[]> DeleteFolderAsync(Timeline timeline, int folderId, System.Func<CyveTor.Storage.RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var folderChange = await GetExistingFolderChangeAsync(timeline, folderId, cancellationToken).ConfigureAwait(false);

            if (folderChange == null)
            {
                return new Change[0];
            }

            // In a timeline whose schema type is CyveTor/Documents, folders keyed as the WebSite
            // or File document type cannot be deleted.
            if (timeline.Schema.Type.Name.Equals("CyveTor/Documents") && folderChange.NewValues.GetValueOrDefault<string>("key", null).IsAnyOf(DocumentTracking.DocumentTypes.WebSite, DocumentTracking.DocumentTypes.File))
            {
                throw new System.InvalidOperationException("Deleting Website or File document folders is not allowed.");
            }

            var removeGroupsFromFolderChanges = await RemoveGroupsFromFolderAsync(timeline, folderId, getNextChangeId, cancellationToken).ConfigureAwait(false);

            var folderDeleteChange = folderChange.CreateDelete(getNextChangeId());

            // In the returned array, the group detach updates come first and the folder delete
            // comes last.
            var timelineEntityDeleteChanges = removeGroupsFromFolderChanges.Append(folderDeleteChange).ToArray();

            return timelineEntityDeleteChanges;
        }

        /// <summary>
        /// Groups are found in the activity report by folder id. Their current changes are then
        /// loaded from the timeline by CurrentChangeId, so each update is built on the latest
        /// values with folderId removed.
        /// </summary>
        public async Task<Change[]> RemoveGroupsFromFolderAsync(Timeline timeline, int folderId, System.Func<CyveTor.Storage.RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var currentGroups = await _activityReportDatabase.EntityReportDatabase.GetGroupsByFolderIdsAsync(timeline.PublishKey, new[] { folderId }, cancellationToken).ConfigureAwait(false);

            var updateGroupChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, currentGroups.Select(g => g.CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);

            return updateGroupChanges.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.Remove("folderId"))).Where(c => c != null).ToArray();
        }

        public async Task<Change[]> RenameFolderAsync(Timeline timeline, int folderId, string newName, System.Func<CyveTor.Storage.RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var folderChange = await GetExistingFolderChangeAsync(timeline, folderId, cancellationToken).ConfigureAwait(false);
            if (folderChange == null)
            {
                return new Change[0];
            }

            // The schema's Rename operation receives the folder's current key (null if absent) and
            // the new name. The result goes through UpdateFoldersAsync, so renames are checked for
            // duplicates too.
            var renamedValues = new EntityValues(ChangeLogSchemaOperations.Folder(timeline.Schema.Type.Name).Rename(folderChange.NewValues.GetValueOrDefault<string>("key", null), newName));
            return await UpdateFoldersAsync(timeline, new Dictionary<int, EntityValues> { { folderId, renamedValues } }, getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the folder has no current change; SingleOrDefault throws if more than
        /// one change comes back for the id.
        /// </summary>
        private async Task<Change> GetExistingFolderChangeAsync(Timeline timeline, int folderId, CancellationToken cancellationToken)
        {
            var folderChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Folder, new[] { folderId }, cancellationToken).ConfigureAwait(false);
            return folderChanges.SingleOrDefault();
        }

        private async Task<Change[]> GetExistingFolderChangesAsync(Timeline timeline, int[] folderIds, CancellationToken cancellationToken)
        {
            var foldersChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Folder, folderIds, cancellationToken).ConfigureAwait(false);
            return foldersChanges;
        }

        /// <summary>
        /// Sets both key and name from the given name, so a new folder's key starts out equal to
        /// its display name.
        /// </summary>
        private EntityValues CreateFolderValues(string name, string color)
        {
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("key", name),
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color));
        }
    }
}
