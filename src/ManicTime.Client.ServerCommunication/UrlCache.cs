/*
 * Thread-safe cache of URLs, keyed by the combination of server URL, timeline key and relation
 * name.
 */
using System.Collections.Concurrent;

namespace ManicTime.Client.ServerCommunication
{
    public class UrlCache
    {
        private readonly ConcurrentDictionary<(string ServerUrl, string TimelineKey, string Rel), string> _urls =
            new ConcurrentDictionary<(string, string, string), string>();

        public void AddTimelineUrl(string serverUrl, string timelineKey, string rel, string url)
        {
            // Writing with the indexer replaces any existing URL for the same key. Keys match by
            // exact, case-sensitive string equality on all three parts.
            _urls[(serverUrl, timelineKey, rel)] = url;
        }

        public string GetTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            // A missing entry returns null rather than throwing.
            return _urls.TryGetValue((serverUrl, timelineKey, rel), out var url) ? url : null;
        }

        public void RemoveTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            _urls.TryRemove((serverUrl, timelineKey, rel), out _);
        }
    }
}
