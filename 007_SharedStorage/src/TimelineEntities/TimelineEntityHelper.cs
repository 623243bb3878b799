using System;
using System.Data;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public static class TimelineEntityHelper
    {
        /// <summary>
        /// Turns the outcomes callers can act on into a result: a clash with a newer timeline
        /// asks for a merge, and missing or duplicate entities are reported as such.
        /// </summary>
        public static async Task<TimelineEntityUpdateResult> CreateTimelineEntityUpdateResult(Func<Task> updateAsync)
        {
            try
            {
                await updateAsync().ConfigureAwait(false);
                return TimelineEntityUpdateResult.Success;
            }
            catch (TimelineEntityAlreadyExistsException)
            {
                return TimelineEntityUpdateResult.EntityAlreadyExists;
            }
            catch (TimelineEntityNotFoundException)
            {
                return TimelineEntityUpdateResult.EntityNotFound;
            }
            catch (DBConcurrencyException)
            {
                return TimelineEntityUpdateResult.MergeRequired;
            }
        }
    }
}
