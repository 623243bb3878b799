using System;

namespace CyveTor.Client.Tracker.EventTracking.TrackerEvents
{
    /// <summary>
    /// A change in the computer's use; what it starts lasts until the next event.
    /// </summary>
    public abstract class TrackerEvent
    {
        public DateTimeOffset Time { get; set; }
    }
}
