/*
 * Activity change that reads its start time and category id out of the change's value set.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class ActivityChange : EntityChange
    {
        public ActivityChange(Change change, Guid activityKey)
            : base(change, activityKey)
        {
            // New values are preferred, with old values as fallback; when both are null, StartTime
            // and CategoryId stay null.
            var values = change.NewValues ?? change.OldValues;
            StartTime = values?.GetActivityTimeInterval()?.Start;
            CategoryId = values?.GetValueOrDefault<int?>("categoryId");
        }

        public DateTimeOffset? StartTime { get; }

        public DateTime EventTime => Time;

        public int? CategoryId { get; }
    }
}
