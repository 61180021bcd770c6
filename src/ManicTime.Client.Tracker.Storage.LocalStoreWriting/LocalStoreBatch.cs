/*
 * Holds one batch of tracked events for a local store write, together with those events' commands
 * grouped by command type, the change-generator timeline state being committed, and the timeline
 * keys already committed.
 */
using System.Collections.Generic;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreBatch
    {
        public LocalStoreBatch(object[] events)
        {
            Events = events;
            // Starts as an empty set so keys can be added at once, while CommandsByCommandType and
            // CommitingChangeGeneratorTimelineState stay null until a caller sets them.
            CommitedTimelineKeys = new HashSet<string>();
        }

        #region Public Properties

        public object[] Events { get; private set; }
        public Dictionary<TimelineCommandType, object[]> CommandsByCommandType { get; set; }
        public LocalStoreChangeGeneratorTimelineState CommitingChangeGeneratorTimelineState { get; set; }
        public HashSet<string> CommitedTimelineKeys { get; private set; }

        #endregion Public Properties
    }
}
