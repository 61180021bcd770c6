/*
 * Classifies the user as Away or Active by comparing the time since the last input, read from the
 * injected input monitor, with a fixed five-minute threshold.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;

namespace ManicTimeTracker.Mac
{
    public class MacComputerUsageTypeMonitor : IComputerUsageTypeMonitor
    {
        private static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(5);

        private readonly IInputMonitor _inputMonitor;

        public MacComputerUsageTypeMonitor(IInputMonitor inputMonitor)
        {
            _inputMonitor = inputMonitor;
        }

        public ComputerUsageType GetComputerUsageType()
        {
            // Only strictly more than five minutes counts as Away. Input 6 minutes ago gives Away,
            // while input exactly 5 minutes ago gives Active.
            return DateTimeOffset.Now - _inputMonitor.GetLastInputTime() > AwayAfter ? ComputerUsageType.Away : ComputerUsageType.Active;
        }
    }
}
