/*
 * Collects diagnostic name/value strings about the running machine and exposes them as an
 * enumerable of key/value pairs. The constructor records only the UTC offset, and CreateCurrent
 * adds the device name, operating system and application version from the supplied info objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class SystemEnvironment : IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Keys are fixed strings, so a second write to the same key overwrites the first.
        /// Enumeration follows Dictionary order, which is not guaranteed.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public SystemEnvironment(TimeSpan utcOffset)
        {
            _values["utcOffset"] = utcOffset.ToString();
            ClockSettings = new ClockSettings();
        }

        public ClockSettings ClockSettings { get; }

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            // The offset is taken for the current instant, so it reflects daylight saving at call
            // time; an offset of two hours is stored as "02:00:00".
            var environment = new SystemEnvironment(deviceInfo.Timezone.GetUtcOffset(DateTimeOffset.Now));
            environment._values["deviceName"] = deviceInfo.DeviceName;
            environment._values["operatingSystem"] = systemInfo.OperatingSystem;
            environment._values["applicationVersion"] = systemInfo.ApplicationVersion;
            return environment;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
