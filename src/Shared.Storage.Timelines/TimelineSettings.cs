/*
 * Settings holder pairing clock settings with an integer minute threshold.
 */
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public class TimelineSettings
    {
        public ClockSettings Clock { get; set; }

        public int MinuteEventThreshold { get; set; }
    }
}
