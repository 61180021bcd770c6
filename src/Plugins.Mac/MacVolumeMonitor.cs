/*
 * Volume monitor whose GetVolume always reports 0, whatever the system volume.
 */
namespace Plugins.Mac
{
    public class MacVolumeMonitor : ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking.IVolumeMonitor
    {
        public MacVolumeMonitor() { }

        public double GetVolume() => 0;
    }
}
