/*
 * Names an entity type and the field that holds its key; both are fixed at construction.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogEntityType
    {
        public ChangeLogEntityType(string name, string keyFieldName)
        {
            Name = name;
            KeyFieldName = keyFieldName;
        }

        public string Name { get; }

        public string KeyFieldName { get; }
    }
}
