/*
 * Log levels, written by name into log lines.
 */
namespace Oblatix.ManicTime.Shared.Logging
{
    public enum LogEntryType
    {
        Debug,
        Info
    }
}
