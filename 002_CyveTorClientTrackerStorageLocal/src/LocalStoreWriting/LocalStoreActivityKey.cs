namespace CyveTor.Client.Tracker.LocalStoreWriting
{
    public class LocalStoreActivityKey
    {
        public LocalStoreActivityKey(string timelineType, int activityId)
        {
            TimelineType = timelineType;
            ActivityId = activityId;
        }

        public string TimelineType { get; }

        public int ActivityId { get; }
    }
}
