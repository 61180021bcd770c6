/*
 * Chooses the generic timeline type name from a schema name.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerActivityUpdating
{
    public static class SchemaToTimelineTypeNameConverter
    {
        public static string GetGenericTimelineTypeName(string schemaName)
        {
            // Only the tag schema name gives the group-list type; any other value, including null,
            // gives the group type.
            return schemaName == ChangeLogSchemas.Tag.Type.Name ? "ManicTime/Generic/GroupList" : "ManicTime/Generic/Group";
        }
    }
}
