using System;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class ClockSettings
    {
        public ClockSettings(TimeSpan utcOffset)
        {
            UtcOffset = utcOffset;
        }

        public TimeSpan UtcOffset { get; }
    }
}
