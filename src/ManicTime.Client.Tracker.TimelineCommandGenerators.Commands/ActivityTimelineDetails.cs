namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Describes one activity on one timeline type. It holds the group, category and label groups,
    /// plus title, notes, path and two icon sizes.
    /// </summary>
    public class ActivityTimelineDetails
    {
        public string TimelineType { get; set; }

        public TimelineGroup Group { get; set; }

        public TimelineGroup Category { get; set; }

        public TimelineGroup Labels { get; set; }

        public string Title { get; set; }

        public string Notes { get; set; }

        public string Path { get; set; }

        public byte[] Icon16 { get; set; }

        public byte[] Icon32 { get; set; }
    }
}
