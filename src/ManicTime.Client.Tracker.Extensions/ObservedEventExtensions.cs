using System;
using ManicTime.Client.Tracker.EventTracking;

namespace ManicTime.Client.Tracker.Extensions
{
    public static class ObservedEventExtensions
    {
        /// <summary>
        /// Returns null for null input or for any object that is not an ObservedEvent.
        /// </summary>
        public static DateTimeOffset? GetObservedTime(this object @event)
        {
            return (@event as ObservedEvent)?.ObservedTime;
        }
    }
}
