/*
 * The two usage states of the computer: in use or away.
 */
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    public enum ComputerUsageType
    {
        Active,
        Away
    }
}
