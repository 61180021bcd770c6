/*
 * Implements IGroupReportDatabase and ICacheThings, receiving a SQL database provider, group and
 * entity report providers, an id sequence and the reporting database through its constructor.
 */
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.GroupReport.Sql
{
    public class SqlGroupReportDatabase : IGroupReportDatabase, ICacheThings
    {
        public SqlGroupReportDatabase(ISqlDatabaseProvider databaseProvider, ISqlGroupReportDatabaseProvider groupReportDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityReportDatabaseProvider, ISqlSequence sequence, SqlReportingDatabase reportingDatabase)
        {
        }
    }
}
