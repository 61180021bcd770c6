/*
 * Per-call inputs for the generator: the last observed time and a logging callback.
 */
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators
{
    public class TimelineCommandGeneratorSettings
    {
        public TimelineCommandGeneratorSettings(DateTimeOffset lastObservedTime, Action<object> log)
        {
            LastObservedTime = lastObservedTime;
            Log = log;
        }

        /// <summary>
        /// Used as the timestamp of every UpdateActivity.
        /// </summary>
        public DateTimeOffset LastObservedTime { get; }

        public Action<object> Log { get; }
    }
}
