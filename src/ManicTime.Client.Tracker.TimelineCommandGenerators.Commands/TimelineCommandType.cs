namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Named command kinds built as shared static instances. ToString returns the name.
    /// </summary>
    public class TimelineCommandType
    {
        public static readonly TimelineCommandType TimelineCompleted = new TimelineCommandType(nameof(TimelineCompleted));
        public static readonly TimelineCommandType StrippedTimelineCompleted = new TimelineCommandType(nameof(StrippedTimelineCompleted));
        public static readonly TimelineCommandType BackupCompleted = new TimelineCommandType(nameof(BackupCompleted));
        public static readonly TimelineCommandType StrippedBackupCompleted = new TimelineCommandType(nameof(StrippedBackupCompleted));

        /// <summary>
        /// Equals is not overridden, so dictionary lookups match the static instances by reference.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// The constructor is protected, so subclasses can add more kinds.
        /// </summary>
        protected TimelineCommandType(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
