using System.Collections.Generic;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using CyveTor.Client.Tracker.TimelineCommandGenerators.Commands;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Events taken from the queue for one commit, with how far the commit got, so that a failed
    /// flush can be finished by the next one.
    /// </summary>
    public class LocalStoreBatch
    {
        public LocalStoreBatch(TrackerEvent[] events)
        {
            Events = events;
        }

        public TrackerEvent[] Events { get; }

        public Dictionary<string, AddActivityCommand[]> CommandsByCommandType { get; set; }

        public HashSet<string> CommitedTimelineKeys { get; } = new HashSet<string>();

        public LocalStoreChangeGeneratorTimelineState CommitingChangeGeneratorTimelineState { get; set; }
    }
}
