using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class DeleteActivity
    {
        public DateTimeOffset DeletionUntilTime { get; set; }

        /// <summary>
        /// A jagged array of GUID arrays.
        /// </summary>
        public Guid[][] Deletions { get; set; }
    }
}
