/*
 * Contract that returns the time of the most recent user input.
 */
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking
{
    public interface IInputMonitor
    {
        DateTimeOffset GetLastInputTime();
    }
}
