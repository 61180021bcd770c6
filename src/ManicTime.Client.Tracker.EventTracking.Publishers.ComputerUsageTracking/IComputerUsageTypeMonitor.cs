/*
 * Contract that reports whether the computer is currently in use or away.
 */
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    public interface IComputerUsageTypeMonitor
    {
        ComputerUsageType GetComputerUsageType();
    }
}
