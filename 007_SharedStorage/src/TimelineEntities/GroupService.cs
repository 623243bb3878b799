/*
 * Applies group edits to a timeline by pairing change generation with storage. Each public method
 * hands TimelineEntityService.UpdateAsync a callback that asks GroupServiceChangeGenerator for the
 * changes to add, given a change-id supplier and a cancellation token.
 * TimelineEntityHelper.CreateTimelineEntityUpdateResult wraps that awaited update to produce the
 * TimelineEntityUpdateResult. The only state held is the two collaborators injected through the
 * constructor.
 */
#region Using Directives

using System.Threading.Tasks;
using Shared.Storage.Timelines;
using System.Threading;
using Shared.Storage.Timelines.ChangeLogs;
using System;
using System.Collections.Generic;
using CyveTor.Storage;

#endregion

namespace Shared.Storage.TimelineEntities
{
    public class GroupService
    {
        #region Fields

        readonly TimelineEntityService _timelineEntityService;
        readonly GroupServiceChangeGenerator _groupServiceChangeGenerator;

        #endregion

        #region Constructors

        public GroupService(TimelineEntityService timelineEntityService, GroupServiceChangeGenerator groupServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _groupServiceChangeGenerator = groupServiceChangeGenerator;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes field values keyed by group id; the generator rejects the whole batch if any entry
        /// sets the group key field.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> UpdateGroupsAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(timeline,
                    (getNextChangeId, ct) => _groupServiceChangeGenerator.UpdateGroupsAsync(timeline, updatedValues, getNextChangeId, ct),
                    cancellationToken).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// The TimelineEntityUpdateResult from the shared overload is awaited but not returned, so
        /// callers of a rename get no result object.
        /// </summary>
        public async Task RenameGroupAsync(Timeline timeline, int[] groupIds, string newName, CancellationToken cancellationToken)
        {
            await UpdateGroupsAsync(timeline,
                (getNextChangeId, ct) => _groupServiceChangeGenerator.RenameGroupAsync(timeline, groupIds, newName, getNextChangeId, ct), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// With a null folderId the generator skips its folder existence check; a non-null id with
        /// no existing folder makes the generator throw TimelineEntityNotFoundException.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> ChangeGroupFolderAsync(Timeline timeline, int[] groupIds, int? folderId, CancellationToken cancellationToken)
        {
            return await UpdateGroupsAsync(timeline,
                (getNextChangeId, ct) => _groupServiceChangeGenerator.ChangeGroupsFolderAsync(timeline, groupIds, folderId, getNextChangeId, ct),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Overload resolution keeps this apart from the public UpdateGroupsAsync: this one takes a
        /// callback rather than values. The callback goes unchanged to UpdateAsync, which supplies
        /// the change-id function and token when it calls it.
        /// </summary>
        async Task<TimelineEntityUpdateResult> UpdateGroupsAsync(Timeline timeline, Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(timeline, getChangesToAddAsync, cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        #endregion
    }
}
