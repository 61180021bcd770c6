/*
 * Immutable result wrapping activity changes selected between two change ids.
 */
namespace Shared.Storage.Timelines
{
    public class TimelineApplicationChanges
    {
        public TimelineApplicationChanges(ActivityChange[] activitiesWithGroups)
        {
            ActivitiesWithGroups = activitiesWithGroups;
        }

        public ActivityChange[] ActivitiesWithGroups { get; }
    }
}
