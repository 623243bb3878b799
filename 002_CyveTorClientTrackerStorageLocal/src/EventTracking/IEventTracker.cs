using System;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;

namespace CyveTor.Client.Tracker.EventTracking
{
    /// <summary>
    /// Watches the computer's use and publishes what changes, in time order.
    /// </summary>
    public interface IEventTracker
    {
        IObservable<TrackerEvent> Observe();

        void Start();

        void Stop();
    }
}
