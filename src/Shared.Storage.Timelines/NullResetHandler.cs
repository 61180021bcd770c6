/*
 * Shared ITimelineResetHandler instance, with no members, for callers that need no reset handling.
 */
namespace Shared.Storage.Timelines
{
    public class NullResetHandler : ITimelineResetHandler
    {
        public static readonly NullResetHandler Default = new NullResetHandler();
    }
}
