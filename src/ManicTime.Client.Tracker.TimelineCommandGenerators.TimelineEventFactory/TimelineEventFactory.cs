/*
 * Base factory that turns activity values into a timeline change by using the given change factory
 * and processing state.
 */
using System;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineEventFactory
{
    public abstract class TimelineEventFactory
    {
        public Change Create(LocalStoreProcessingTimelineState state, DateTimeOffset startTime, DateTimeOffset endTime, string title,
            int? groupId, int? categoryId, TimelineGroup labels, string notes, string path, byte[] icon16, byte[] icon32,
            LocalStoreChangeFactory changeFactory)
        {
            // The change id is advanced before the entity id, because arguments are evaluated left
            // to right. The groupId must not be null, since calling Value on a null throws
            // InvalidOperationException.
            var change = changeFactory.CreateActivityChange(state.TimelineSchema, state.UpdateLastChangeId(), state.UpdateLastEntityId(), null,
                title, groupId.Value, true, startTime, endTime);
            // The category is added to the new values only when one is given.
            if (categoryId != null)
            {
                change.NewValues.Values["categoryId"] = categoryId;
            }
            return change;
        }
    }
}
