/*
 * Builds a log line from local time with its UTC offset, the level, an optional source, the entry
 * type and the text. A null source adds no extra space.
 */
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLogLineFormatter
    {
        public static string FormatLine(LogEntryType level, string source, string entryType, string entry)
        {
            return $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fffzzz} {level}{(source == null ? string.Empty : " " + source)} {entryType} {entry}";
        }
    }
}
