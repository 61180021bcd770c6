/*
 * Input for TimelineService.CreateTimelineAsync, which reads Key (a new Guid when null), Name and
 * Type.Name.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public class CreateTimeline
    {
        public string Name { get; set; }

        public ChangeLogSchemaType Type { get; set; }

        public TimeSpan ItemSpan { get; set; }

        public string Key { get; set; }

        public SystemEnvironment Clock { get; set; }

        public TimelineSettings Settings { get; set; }
    }
}
