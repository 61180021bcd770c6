/*
 * Reads the machine name and the local time zone on each call and wraps them in a DeviceInfo.
 */
using System;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public class DeviceInfoReader : IDeviceInfoReader
    {
        public DeviceInfo GetDeviceInfo()
        {
            return new DeviceInfo(Environment.MachineName, TimeZoneInfo.Local);
        }
    }
}
