/*
 * Snapshot of one side's synchronization position. LastPublicChangeId is the cursor for copying
 * public changes, and PrivateChangesExist triggers the upload of private changes.
 * LastGarbageCollectedChangeId is checked against the target's cursor before a batch is copied.
 * IsMaster limits synchronization to publishing.
 */
namespace ManicTime.Client
{
    using ManicTime.Storage;

    using Shared.Storage.Timelines.ChangeLogs.Schema;

    public class TimelineSynchronizationState
    {
        public TimelineSynchronizationState(string timelineName, ChangeLogSchemaType schemaType, RandomSequence lastPublicChangeId, bool privateChangesExist, RandomSequence lastGarbageCollectedChangeId, bool isMaster)
        {
            this.TimelineName = timelineName;
            this.SchemaType = schemaType;
            this.LastPublicChangeId = lastPublicChangeId;
            this.PrivateChangesExist = privateChangesExist;
            this.LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            this.IsMaster = isMaster;
        }

        public string TimelineName { get; }

        public ChangeLogSchemaType SchemaType { get; }

        public RandomSequence LastPublicChangeId { get; }

        public bool PrivateChangesExist { get; }

        public RandomSequence LastGarbageCollectedChangeId { get; }

        public bool IsMaster { get; }
    }
}
