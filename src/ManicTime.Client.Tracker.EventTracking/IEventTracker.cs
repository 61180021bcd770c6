using System;

namespace ManicTime.Client.Tracker.EventTracking
{
    /// <summary>
    /// Contract for an event source that can be subscribed to, started and stopped.
    /// </summary>
    public interface IEventTracker
    {
        IObservable<object> Observe();

        void Start();

        void Stop();
    }
}
