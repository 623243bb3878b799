using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using CyveTor.Client.Tracker.TimelineCommandGenerators.Commands;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class WriterStarted
    {
    }

    public class WriterStopped
    {
    }

    public class FlushStarted
    {
    }

    public class FlushEnded
    {
    }

    public class EventBatchCreated
    {
        public EventBatchCreated(TrackerEvent[] events)
        {
            Events = events;
        }

        public TrackerEvent[] Events { get; }
    }

    public class CommandBatchCreated
    {
        public CommandBatchCreated(string commandType, AddActivityCommand[] commands)
        {
            CommandType = commandType;
            Commands = commands;
        }

        public string CommandType { get; }

        public AddActivityCommand[] Commands { get; }
    }

    public class ChangeBatchCommited
    {
        public ChangeBatchCommited(LocalStoreChangeGeneratorTimelineState timelineState)
        {
            TimelineKey = timelineState.TimelineKey;
            Changes = timelineState.Changes.Length;
        }

        public string TimelineKey { get; }

        public int Changes { get; }
    }
}
