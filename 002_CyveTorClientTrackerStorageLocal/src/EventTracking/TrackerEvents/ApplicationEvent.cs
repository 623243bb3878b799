using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.CyveTor.Shared.DocumentTracking;

namespace CyveTor.Client.Tracker.EventTracking.TrackerEvents
{
    /// <summary>
    /// The user works in another application, window or document; the user is then active.
    /// </summary>
    public class ApplicationEvent : TrackerEvent
    {
        public ApplicationInfo Application { get; set; }

        /// <summary>
        /// Null when no document is known.
        /// </summary>
        public DocumentInfo Document { get; set; }
    }
}
