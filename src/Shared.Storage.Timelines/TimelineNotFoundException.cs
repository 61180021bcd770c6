using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Thrown by TimelineService when no stored timeline has the key.
    /// </summary>
    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey)
            : base($"Timeline {timelineKey} not found.")
        {
        }
    }
}
