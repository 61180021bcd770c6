using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Command that creates an activity with a GUID key, start and end times, and one details entry
    /// per timeline.
    /// </summary>
    public class CreateActivity
    {
        public Guid ActivityKey { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public ActivityTimelineDetails[] TimelineDetails { get; set; }
    }
}
