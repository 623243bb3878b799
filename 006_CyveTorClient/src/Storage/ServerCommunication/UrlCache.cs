using System.Collections.Concurrent;

namespace CyveTor.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Links of timelines by server URL, timeline key and link relation.
    /// </summary>
    public class UrlCache
    {
        private readonly ConcurrentDictionary<(string ServerUrl, string TimelineKey, string Rel), string> _timelineUrls = new ConcurrentDictionary<(string, string, string), string>();

        public void AddTimelineUrl(string serverUrl, string timelineKey, string rel, string url)
        {
            _timelineUrls[(serverUrl, timelineKey, rel)] = url;
        }

        public string GetTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            return _timelineUrls.TryGetValue((serverUrl, timelineKey, rel), out var url) ? url : null;
        }

        public void RemoveTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            _timelineUrls.TryRemove((serverUrl, timelineKey, rel), out _);
        }
    }
}
