/*
 * Asks a server timeline setting whether it covers a timeline, judged by the timeline's schema
 * type name and the given home.
 */
using Shared.Storage.Timelines;

namespace CyveTor.Client.Synchronization
{
    public static class TimelineExtensions
    {
        public static bool IsIncludedByServerTimeline(this Timeline timeline, string timelineHome, SettingsServerTimeline serverTimeline)
        {
            return serverTimeline.Includes(timeline.Schema.Type.Name, timelineHome);
        }
    }
}
