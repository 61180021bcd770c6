/*
 * A start and end pair stored in entity values under the field name timeInterval. Code builds
 * instances only through CreateValidOrNull, but Json.NET uses the private constructor when
 * deserializing, so a stored interval is not checked again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ActivityTimeInterval
    {
        public const string FieldName = "timeInterval";

        [JsonConstructor]
        private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
        {
            Start = start;
            End = end;
        }

        public DateTimeOffset Start { get; }

        public DateTimeOffset End { get; }

        public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
        {
            // Equal start and end are allowed, giving a zero-length interval; a start after the
            // end yields null.
            return start <= end ? new ActivityTimeInterval(start, end) : null;
        }

        public KeyValuePair<string, object> CreateFieldValue()
        {
            return new KeyValuePair<string, object>(FieldName, this);
        }
    }
}
