/*
 * Turns the stream of application events into create and update commands for activities.
 * ProcessEvent extends the current activity while the same window stays active. When a different
 * window is observed it starts a new activity, and when the observed application is null it clears
 * the current one. Every touched activity is queued once. FlushCommands later turns each queued
 * activity into a CreateActivity the first time and an UpdateActivity after that, then empties the
 * queue. Both methods share this queue and the current activity, so the generator is meant to be
 * driven from a single sequence of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators
{
    public class AggregateTimelineCommandGenerator
    {
        private readonly ApplicationGroupValueProvider _applicationGroupValueProvider;
        private readonly DocumentGroupValueProvider _documentGroupValueProvider;
        /// <summary>
        /// Activities touched since the last flush. Each appears at most once, compared by
        /// reference.
        /// </summary>
        private readonly List<TrackedActivity> _changedActivities = new List<TrackedActivity>();
        /// <summary>
        /// Null when no window is tracked, for example after an away sample.
        /// </summary>
        private TrackedActivity _currentActivity;

        public AggregateTimelineCommandGenerator(ApplicationGroupValueProvider applicationGroupValueProvider,
            DocumentGroupValueProvider documentGroupValueProvider)
        {
            _applicationGroupValueProvider = applicationGroupValueProvider;
            _documentGroupValueProvider = documentGroupValueProvider;
        }

        public void ProcessEvent(object @event, TimelineCommandGeneratorSettings settings)
        {
            // Events other than ApplicationEvent are ignored.
            if (!(@event is ApplicationEvent applicationEvent))
            {
                return;
            }

            if (_currentActivity != null)
            {
                // The previous activity always ends at the new sample time, even when the window
                // has changed.
                _currentActivity.End = applicationEvent.ObservedTime;
                MarkChanged(_currentActivity);
                // Trace with samples at t0 A, t5 A, t10 B, t15 null: at t5, A becomes [t0,t5] and
                // stays current. At t10, A is extended to t10 and B starts as [t10,t10]. At t15, B
                // is extended to t15 and cleared.
                if (IsSameWindow(_currentActivity.Application, applicationEvent.Application))
                {
                    return;
                }
            }

            // A new activity starts with no length, with its start and end both at the sample
            // time.
            _currentActivity = applicationEvent.Application == null ? null : new TrackedActivity
            {
                Key = Guid.NewGuid(),
                Application = applicationEvent.Application,
                Start = applicationEvent.ObservedTime,
                End = applicationEvent.ObservedTime
            };
            if (_currentActivity != null)
            {
                // The log receives the window of each new activity, not of the activities that are
                // only extended.
                settings.Log(_currentActivity.Application);
                MarkChanged(_currentActivity);
            }
        }

        public Dictionary<TimelineCommandType, object[]> FlushCommands(TimelineCommandGeneratorSettings settings)
        {
            // The IsCreated flag chooses the command. In the trace, a flush after t5 gives
            // CreateActivity A [t0,t5]. A flush after t10 gives UpdateActivity A [t0,t10] and
            // CreateActivity B.
            var commands = _changedActivities
                .Select(a => a.IsCreated
                    ? new UpdateActivity { ActivityKey = a.Key, Start = a.Start, End = a.End, Timestamp = settings.LastObservedTime }
                    : (object)new CreateActivity { ActivityKey = a.Key, StartTime = a.Start, EndTime = a.End, TimelineDetails = CreateTimelineDetails(a.Application) })
                .ToArray();
            // The activities are marked as created only after the commands are built, so this
            // flush still sees their earlier state.
            _changedActivities.ForEach(a => a.IsCreated = true);
            _changedActivities.Clear();

            // An empty dictionary is returned when nothing changed; otherwise there is one entry
            // under TimelineCompleted.
            return commands.Length == 0
                ? new Dictionary<TimelineCommandType, object[]>()
                : new Dictionary<TimelineCommandType, object[]> { [TimelineCommandType.TimelineCompleted] = commands };
        }

        private ActivityTimelineDetails[] CreateTimelineDetails(ApplicationWindow application)
        {
            var applicationDetails = new ActivityTimelineDetails
            {
                TimelineType = ChangeLogSchemas.Application.Type.Name,
                Group = _applicationGroupValueProvider.GetGroup(application),
                Title = application.Title
            };
            // The application entry is always present. A document entry is added only when there
            // is a document path, and its category copies the application group's key, name and
            // colour.
            return application.DocumentPath == null
                ? new[] { applicationDetails }
                : new[]
                {
                    applicationDetails,
                    new ActivityTimelineDetails
                    {
                        TimelineType = ChangeLogSchemas.Document.Type.Name,
                        Group = _documentGroupValueProvider.GetGroup(application.DocumentPath),
                        Category = new TimelineGroup
                        {
                            TimelineType = ChangeLogSchemas.Document.Type.Name,
                            Key = applicationDetails.Group.Key,
                            Name = applicationDetails.Group.Name,
                            Color = applicationDetails.Group.Color
                        },
                        Title = application.Title,
                        Path = application.DocumentPath
                    }
                };
        }

        private void MarkChanged(TrackedActivity activity)
        {
            // Contains compares by reference, which keeps repeated extensions of the same activity
            // to a single queued entry.
            if (!_changedActivities.Contains(activity))
            {
                _changedActivities.Add(activity);
            }
        }

        private static bool IsSameWindow(ApplicationWindow current, ApplicationWindow observed)
        {
            // A null observation never matches. Path, title and document path are compared with
            // case-sensitive equality, and the name is not compared.
            return observed != null && current.Path == observed.Path && current.Title == observed.Title && current.DocumentPath == observed.DocumentPath;
        }

        private class TrackedActivity
        {
            public Guid Key { get; set; }

            public ApplicationWindow Application { get; set; }

            public DateTimeOffset Start { get; set; }

            public DateTimeOffset End { get; set; }

            public bool IsCreated { get; set; }
        }
    }
}
