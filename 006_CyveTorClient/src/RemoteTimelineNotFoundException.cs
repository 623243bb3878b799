/*
 * Marks a timeline key as missing remotely; both not-found types share a base.
 */
using Shared.Storage.Timelines;

namespace CyveTor.Client
{
    public class RemoteTimelineNotFoundException : TimelineNotFoundException
    {
        public RemoteTimelineNotFoundException(string timelineKey)
            : base(timelineKey)
        {
        }
    }
}
