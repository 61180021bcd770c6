/*
 * Contract that returns the application window currently active.
 */
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IApplicationMonitor
    {
        ApplicationWindow GetActiveApplication();
    }
}
