namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// A timeline in the cache was added, replaced or (with a null timeline) removed.
    /// </summary>
    public class TimelineCacheUpdated
    {
        public TimelineCacheUpdated(string timelineKey, Timeline timeline)
        {
            TimelineKey = timelineKey;
            Timeline = timeline;
        }

        public string TimelineKey { get; }

        public Timeline Timeline { get; }
    }
}
