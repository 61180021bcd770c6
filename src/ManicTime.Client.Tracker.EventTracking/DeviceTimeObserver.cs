/*
 * Process-wide shared holder for the most recent observation time.
 */
using System;

namespace ManicTime.Client.Tracker.EventTracking
{
    public class DeviceTimeObserver
    {
        public static readonly DeviceTimeObserver Instance = new DeviceTimeObserver();

        /// <summary>
        /// Null until the first observation is made.
        /// </summary>
        public DateTimeOffset? LastObservedTime { get; set; }
    }
}
