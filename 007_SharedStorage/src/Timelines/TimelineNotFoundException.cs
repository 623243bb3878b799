/*
 * Exception for a missing timeline that carries the key both in its message and as TimelineKey.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey)
            : base("Timeline not found: " + timelineKey)
        {
            TimelineKey = timelineKey;
        }

        public string TimelineKey { get; private set; }
    }
}
