/*
 * Immutable pair of a device name and its time zone, set once at construction.
 */
using System;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public class DeviceInfo
    {
        public DeviceInfo(string deviceName, TimeZoneInfo timezone)
        {
            DeviceName = deviceName;
            Timezone = timezone;
        }

        public string DeviceName { get; }

        public TimeZoneInfo Timezone { get; }
    }
}
