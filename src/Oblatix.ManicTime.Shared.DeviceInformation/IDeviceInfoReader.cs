/*
 * Abstraction for getting the current device's name and time zone.
 */
namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public interface IDeviceInfoReader
    {
        DeviceInfo GetDeviceInfo();
    }
}
