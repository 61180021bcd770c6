/*
 * A concrete event factory that inherits Create without changes.
 */
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineEventFactory
{
    public class DocumentTracking : TimelineEventFactory
    {
    }
}
