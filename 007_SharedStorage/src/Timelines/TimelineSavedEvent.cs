using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Published after a timeline is saved: the timeline before and after, the changes that are
    /// new to listeners and the change id they follow (null when there are none).
    /// </summary>
    public class TimelineSavedEvent
    {
        public TimelineSavedEvent(Timeline timelineBeforeSave, Timeline timelineAfterSave)
            : this(timelineBeforeSave, timelineAfterSave, new Change[0], null)
        {
        }

        public TimelineSavedEvent(Timeline timelineBeforeSave, Timeline timelineAfterSave, Change[] changes, RandomSequence afterChangeId)
        {
            TimelineBeforeSave = timelineBeforeSave;
            TimelineAfterSave = timelineAfterSave;
            Changes = changes;
            AfterChangeId = afterChangeId;
        }

        public Timeline TimelineBeforeSave { get; }

        public Timeline TimelineAfterSave { get; }

        public Change[] Changes { get; }

        public RandomSequence AfterChangeId { get; }
    }
}
