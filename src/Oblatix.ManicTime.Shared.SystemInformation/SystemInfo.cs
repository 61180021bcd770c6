/*
 * Captures the operating system description and the application version once, when the type is
 * first used.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        public static readonly SystemInfo Current = new SystemInfo
        {
            OperatingSystem = RuntimeInformation.OSDescription,
            ApplicationVersion = (Assembly.GetEntryAssembly() ?? typeof(SystemInfo).Assembly).GetName().Version?.ToString()
        };

        public string OperatingSystem { get; private set; }

        public string ApplicationVersion { get; private set; }
    }
}
