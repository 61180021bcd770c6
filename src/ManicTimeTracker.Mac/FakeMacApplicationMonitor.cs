// Stand-in for the macOS frontmost application (NSWorkspace): no desktop can be asked on this machine,
// so the program's own process, observed for real, stands for the active application.
using System;
using System.Diagnostics;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTimeTracker.Mac
{
    public class FakeMacApplicationMonitor : IApplicationMonitor
    {
        public ApplicationWindow GetActiveApplication()
        {
            // The process handle is disposed after reading it. When MainModule is null,
            // Environment.ProcessPath is used as the path.
            using (var process = Process.GetCurrentProcess())
            {
                return new ApplicationWindow(process.ProcessName, process.MainModule?.FileName ?? Environment.ProcessPath,
                    Environment.CommandLine, null);
            }
        }
    }
}
