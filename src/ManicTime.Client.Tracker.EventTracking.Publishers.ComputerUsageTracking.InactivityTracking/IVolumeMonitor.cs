/*
 * Contract that returns the current audio volume as a double.
 */
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking
{
    public interface IVolumeMonitor
    {
        double GetVolume();
    }
}
