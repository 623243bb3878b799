/*
 * Folder create, rename, delete and bulk-update calls are each routed through one
 * TimelineEntityService.UpdateAsync call on the given timeline. Each call passes a callback to
 * that update. The update invokes the callback with id suppliers and a token, and the callback
 * forwards them with the caller's arguments to the matching FolderServiceChangeGenerator method.
 * Create, rename and bulk update also pass the update to TimelineEntityHelper to build a
 * TimelineEntityUpdateResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
    public class FolderService
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly FolderServiceChangeGenerator _folderServiceChangeGenerator;

        public FolderService(TimelineEntityService timelineEntityService, FolderServiceChangeGenerator folderServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _folderServiceChangeGenerator = folderServiceChangeGenerator;
        }

        /// <summary>
        /// Unlike the other operations, this callback takes an entity-id supplier as well as a
        /// change-id supplier, and forwards both to the generator.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> CreateFolderAsync(Timeline timeline, string folderName, string color, CancellationToken cancellationToken)
        {
            // The update is passed as a delegate, so CreateTimelineEntityUpdateResult starts it
            // and builds the result from its outcome.
            return
                await
                    TimelineEntityHelper.CreateTimelineEntityUpdateResult(
                        () =>
                            _timelineEntityService.UpdateAsync(timeline, (getNextChangeId, getNextEntityId, ct) => _folderServiceChangeGenerator.CreateFolderAsync(timeline, folderName, color, getNextChangeId, getNextEntityId, ct), cancellationToken))
                        .ConfigureAwait(false);
        }

        public async Task<TimelineEntityUpdateResult> RenameFolderAsync(Timeline timeline, int folderId, string newName, CancellationToken cancellationToken)
        {
            return
                await
                    TimelineEntityHelper.CreateTimelineEntityUpdateResult(
                        () =>
                            _timelineEntityService.UpdateAsync(timeline, (getNextChangeId, ct) => _folderServiceChangeGenerator.RenameFolderAsync(timeline, folderId, newName, getNextChangeId, ct), cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// No result wrapper is used here, so callers only learn that the update finished or threw.
        /// </summary>
        public async Task DeleteFolderAsync(Timeline timeline, int folderId, CancellationToken cancellationToken)
        {
            await
                _timelineEntityService.UpdateAsync(timeline,
                    (getNextChangeId, ct) => _folderServiceChangeGenerator.DeleteFolderAsync(timeline, folderId, getNextChangeId, ct), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The whole dictionary goes to the generator inside a single update call, not one call per
        /// folder.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> UpdateFoldersAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, CancellationToken cancellationToken)
        {
            return
                await
                    TimelineEntityHelper.CreateTimelineEntityUpdateResult(
                        () => _timelineEntityService.UpdateAsync(timeline, (getNextChangeId, ct) => _folderServiceChangeGenerator.UpdateFoldersAsync(timeline, updatedValues, getNextChangeId, ct), cancellationToken)).ConfigureAwait(false);
        }
    }
}
