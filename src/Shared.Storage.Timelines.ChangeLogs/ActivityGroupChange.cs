/*
 * An Update change on an activity carrying its old and new values, stamped with the current UTC
 * time when it is constructed.
 */
using System;
using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ActivityGroupChange : Change
    {
        public ActivityGroupChange(RandomSequence changeId, int activityId, EntityValues oldValues, EntityValues newValues)
            : base(changeId, ChangeType.Update, Schema.EntityTypes.Activity, activityId, oldValues, newValues, DateTime.UtcNow)
        {
        }
    }
}
