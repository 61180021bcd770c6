/*
 * Appends structured entries to a rolling log file asynchronously. Each entry becomes one line
 * holding its level, its type name and its JSON serialization. Start entries carry system
 * information, and stop entries carry the entry assembly's name and version. When the size limit
 * is zero or negative, no file is created and every add does nothing.
 */
using System;
using System.Reflection;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.SystemInformation;
using Newtonsoft.Json;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class LocalStoreLog
    {
        private readonly AsyncRollingFile _file;

        public LocalStoreLog(string filePath, int maxFileSizeInMB, int maxOldFileCount)
        {
            if (maxFileSizeInMB > 0)
            {
                _file = new AsyncRollingFile(filePath, maxFileSizeInMB, maxOldFileCount,
                    ApplicationLog.WriteError);
            }
        }

        public void AddStartAsync()
        {
            AddAsync(LogEntryType.Info, CreateStart());
        }

        public void AddStopAsync()
        {
            AddAsync(LogEntryType.Info, CreateStop());
        }

        public void AddAsync(LogEntryType level, object entry)
        {
            // A disabled log or a null entry is ignored without raising.
            if (_file == null || entry == null) return;
            // CRLF is appended so every entry ends its own line.
            _file.AppendAsync(string.Format("{0}\r\n",
                ApplicationLogLineFormatter.FormatLine(level, null, entry.GetType().Name,
                    JsonConvert.SerializeObject(entry, JsonSettings.Default))));
        }

        private StopLogEntry CreateStop()
        {
            var assemblyName = Assembly.GetEntryAssembly().GetName();
            return new StopLogEntry(assemblyName.Name, assemblyName.Version.ToString());
        }

        private StartLogEntry CreateStart()
        {
            return new StartLogEntry(SystemInfo.Current);
        }
    }
}
