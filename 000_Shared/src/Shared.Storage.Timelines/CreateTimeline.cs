using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class CreateTimeline
    {
        public string Name { get; set; }

        public ChangeLogSchemaType Type { get; set; }

        public string Key { get; set; }
    }
}
