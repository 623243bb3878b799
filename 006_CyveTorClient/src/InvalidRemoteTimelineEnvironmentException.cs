/*
 * Exception raised when a remote timeline's environment ID differs from the expected one; it keeps
 * the timeline key and both environment IDs as properties and also puts them into the message
 * text.
 */
using System;

namespace CyveTor.Client
{
    public class InvalidRemoteTimelineEnvironmentException : Exception
    {
        public string TimelineKey { get; private set; }
        public string ExpectedEnvironmentId { get; private set; }
        public string ActualEnvironmentId { get; private set; }

        public InvalidRemoteTimelineEnvironmentException(string timelineKey, string expectedEnvironmentId, string actualEnvironmentId)
            : base($"Invalid remote timeline environmentId for timelineKey {timelineKey}. Expected environmentId {expectedEnvironmentId}, but is {actualEnvironmentId}.")
        {
            TimelineKey = timelineKey;
            ExpectedEnvironmentId = expectedEnvironmentId;
            ActualEnvironmentId = actualEnvironmentId;
        }
    }
}
