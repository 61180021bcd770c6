/*
 * Immutable holder for one timeline's publish description: its key, name, display name, schema
 * name and generic timeline type name. All five values are set once by the constructor and cannot
 * be changed afterwards.
 */
namespace ManicTime.Client.ServerActivityUpdating
{
    public class PublishTimelineDetails
    {
        public PublishTimelineDetails(string timelineKey, string timelineName, string displayName, string schemaName,
            string genericTimelineTypeName)
        {
            TimelineKey = timelineKey;
            TimelineName = timelineName;
            DisplayName = displayName;
            SchemaName = schemaName;
            GenericTimelineTypeName = genericTimelineTypeName;
        }

        public string TimelineKey { get; }

        public string TimelineName { get; }

        public string DisplayName { get; }

        public string SchemaName { get; }

        public string GenericTimelineTypeName { get; }
    }
}
