namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Describes a group on a timeline: its key, name, colour, icons, file details, description and
    /// group type.
    /// </summary>
    public class TimelineGroup
    {
        public string TimelineType { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Stays 0 unless a caller sets it.
        /// </summary>
        public int Color { get; set; }

        public byte[] Icon16 { get; set; }

        public byte[] Icon32 { get; set; }

        public string FileName { get; set; }

        public string Company { get; set; }

        public string FullPath { get; set; }

        public string Description { get; set; }

        public string GroupType { get; set; }
    }
}
