/*
 * Declares an empty settings class; SystemEnvironment and TimelineSettings each hold one.
 */
namespace Shared.Storage.Timelines.Diagnostics
{
    public class ClockSettings
    {
    }
}
