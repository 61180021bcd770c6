// Stand-in for the macOS input idle time (CGEventSource): the keyboard and mouse cannot be read on this machine,
// so the last input is the last use of the terminal on standard input, or now when standard input is not a terminal.
using System;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;

namespace ManicTimeTracker.Mac
{
    public class FakeMacInputMonitor : IInputMonitor
    {
        private const string StandardInput = "/proc/self/fd/0";

        public DateTimeOffset GetLastInputTime()
        {
            // Redirected or missing standard input reports input now, so
            // MacComputerUsageTypeMonitor then always sees Active.
            if (Console.IsInputRedirected || !File.Exists(StandardInput))
            {
                return DateTimeOffset.Now;
            }
            var terminal = new FileInfo(StandardInput);
            // Whichever is later, last access or last write, counts as the last input.
            return terminal.LastAccessTime > terminal.LastWriteTime ? terminal.LastAccessTime : terminal.LastWriteTime;
        }
    }
}
