using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;

namespace CyveTor.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Writes the tracker's events into this device's timelines; its host calls FlushAsync from
    /// time to time and StopAsync at the end.
    /// </summary>
    public interface ILocalStoreWriter : IDisposable
    {
        void Start(bool enableStore);

        IObservable<TrackerEvent> ObserveReceivedEvents();

        IObservable<LocalStoreCommit> ObserveCommits();

        Task FlushAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
