using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlTimelineDatabase : ITimelineDatabase
    {
        public SqlTimelineDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider, SqlDocumentDatabase documentDatabase, ChangeLogCache changeLogCache,
            ISqlSequence sequence)
        {
        }
    }
}
