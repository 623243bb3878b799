using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
    public class ActivityServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;

        public ActivityServiceChangeGenerator(TimelineEntityService timelineEntityService)
        {
            _timelineEntityService = timelineEntityService;
        }

        /// <summary>
        /// Activities whose current change is not among activityChangeIds are left alone.
        /// </summary>
        public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, RandomSequence[] activityChangeIds, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (activityChangeIds.Length == 0)
                return new Change[0];
            var activityChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, activityChangeIds, cancellationToken).ConfigureAwait(false);
            return activityChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray();
        }
    }
}
