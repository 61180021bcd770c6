/*
 * Marker interface without members; NullResetHandler.Default supplies an instance.
 */
namespace Shared.Storage.Timelines
{
    public interface ITimelineResetHandler
    {
    }
}
