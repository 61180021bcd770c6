/*
 * Log record marking a start, holding the SystemInfo passed to it.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    public class StartLogEntry
    {
        public StartLogEntry(SystemInfo systemInfo)
        {
            SystemInfo = systemInfo;
        }

        public SystemInfo SystemInfo { get; }
    }
}
