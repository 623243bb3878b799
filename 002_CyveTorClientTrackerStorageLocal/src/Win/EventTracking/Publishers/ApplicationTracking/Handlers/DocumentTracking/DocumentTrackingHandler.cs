using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;

namespace CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>
    /// Publishes the tracker's events with the document of each application event, as named by
    /// the first registered retriever that knows it.
    /// </summary>
    public class DocumentTrackingHandler : IEventTracker
    {
        private readonly IEventTracker _eventTracker;
        private readonly IDocumentRetreiver[] _documentRetreivers;

        public DocumentTrackingHandler(IEventTracker eventTracker, IEnumerable<IDocumentRetreiver> documentRetreivers)
        {
            _eventTracker = eventTracker;
            _documentRetreivers = documentRetreivers.ToArray();
        }

        public IObservable<TrackerEvent> Observe()
        {
            return _eventTracker.Observe().Select(e =>
            {
                var applicationEvent = e as ApplicationEvent;
                if (applicationEvent != null && applicationEvent.Document == null)
                    applicationEvent.Document = _documentRetreivers.Select(r => r.GetDocument(applicationEvent.Application)).FirstOrDefault(d => d != null);
                return e;
            });
        }

        public void Start()
        {
            _eventTracker.Start();
        }

        public void Stop()
        {
            _eventTracker.Stop();
        }
    }
}
