using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Command that changes an activity's start or end, stamped with a time.
    /// </summary>
    public class UpdateActivity
    {
        public Guid ActivityKey { get; set; }

        public DateTimeOffset? Start { get; set; }

        public DateTimeOffset? End { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }
}
