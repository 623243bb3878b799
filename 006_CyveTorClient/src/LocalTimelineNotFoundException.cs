/*
 * Marks a timeline key as missing locally, distinct from the remote not-found type.
 */
using Shared.Storage.Timelines;

namespace CyveTor.Client
{
    public class LocalTimelineNotFoundException : TimelineNotFoundException
    {
        public LocalTimelineNotFoundException(string timelineKey)
            : base(timelineKey)
        {
        }
    }
}
