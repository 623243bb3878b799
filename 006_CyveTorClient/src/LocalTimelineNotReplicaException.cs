using System;

namespace CyveTor.Client
{
    /// <summary>
    /// Thrown when changes would be pulled into a local timeline that is still master.
    /// </summary>
    public class LocalTimelineNotReplicaException : Exception
    {
        public LocalTimelineNotReplicaException(string message, string timelineKey)
            : base(message)
        {
            TimelineKey = timelineKey;
        }

        public string TimelineKey { get; }
    }
}
