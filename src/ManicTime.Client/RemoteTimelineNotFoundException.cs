/*
 * Exception for a timeline key that cannot be found on the remote side.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client {
    public class RemoteTimelineNotFoundException : TimelineNotFoundException {
        public RemoteTimelineNotFoundException(string timelineKey) : base(timelineKey) {
        }
    }
}
