/*
 * Pairs a batch of change-log entries with the synchronization state of the database they came
 * from, so the state can be checked before applying them.
 */
namespace ManicTime.Client
{
    using Shared.Storage.Timelines.ChangeLogs;

    public class TimelineSynchroniationChanges
    {
        public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
        {
            this.TimelineSynchronizationState = timelineSynchronizationState;
            this.Changes = changes;
        }

        public TimelineSynchronizationState TimelineSynchronizationState { get; }

        public Change[] Changes { get; }
    }
}
