/*
 * An observed event that carries the application window seen at that moment.
 */
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationEvent : ObservedEvent
    {
        public ApplicationEvent(DateTimeOffset observedTime, ApplicationWindow application)
            : base(observedTime)
        {
            Application = application;
        }

        /// <summary>
        /// Can be null when no application was recorded for this observation.
        /// </summary>
        public ApplicationWindow Application { get; }
    }
}
