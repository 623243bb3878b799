/*
 * Pairs one Timeline with an array of Change entries as a single read-only result.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class TimelineChanges
    {
        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }

        public Timeline Timeline { get; }

        public Change[] Changes { get; }
    }
}
