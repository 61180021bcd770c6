/*
 * Immutable event payload that reports a timeline's synchronization progress: the timeline,
 * whether the attempt started, completed or failed, and the exception, which the controller
 * supplies only for ErrorOccured.
 */
namespace ManicTime.Client.Synchronization
{
    using System;

    using Shared.Storage.Timelines;

    public class TimelineSynchronizationStatusChanged
    {
        public TimelineSynchronizationStatusChanged(Timeline timeline, TimelineStatusChangeType changeType, Exception exception)
        {
            this.Timeline = timeline;
            this.ChangeType = changeType;
            this.Exception = exception;
        }

        public Timeline Timeline { get; }

        public TimelineStatusChangeType ChangeType { get; }

        public Exception Exception { get; }
    }
}
