using System;

namespace ManicTime.Client.Tracker.EventTracking
{
    /// <summary>
    /// Base for observed events; it stores the time at which each event was observed.
    /// </summary>
    public abstract class ObservedEvent
    {
        protected ObservedEvent(DateTimeOffset observedTime)
        {
            ObservedTime = observedTime;
        }

        public DateTimeOffset ObservedTime { get; }
    }
}
