/*
 * Decides whether a server timeline setting covers a local timeline, matching on the timeline's
 * schema type name.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization {
    public static class TimelineExtensions {
        public static bool IsIncludedByServerTimeline(this Timeline timeline, SettingsServerTimeline serverTimeline) {
            return serverTimeline.Includes(timeline.Schema.Type.Name);
        }
    }
}
