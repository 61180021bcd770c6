/*
 * Log record marking a stop, holding the assembly name and version strings supplied by the caller.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    public class StopLogEntry
    {
        public StopLogEntry(string assemblyName, string version)
        {
            AssemblyName = assemblyName;
            Version = version;
        }

        public string AssemblyName { get; }

        public string Version { get; }
    }
}
