/*
 * Server timeline settings holding a server URL and the timeline types that it covers.
 */
using System.Linq;

namespace ManicTime.Client.Synchronization
{
    public class SettingsServerTimeline
    {
        public string ServerUrl { get; set; }

        public string[] TimelineTypes { get; set; }

        public bool Includes(string schemaTypeName)
        {
            // A null type list includes nothing, and the match is exact and case-sensitive.
            return TimelineTypes != null && TimelineTypes.Contains(schemaTypeName);
        }
    }
}
