using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityKeyIndexDatabase : IChangeLogEntityKeyIndexDatabase
    {
    }
}
