/*
 * Implements IActivityReportDatabase, taking a SQL database provider, activity and entity report
 * providers and the reporting database through its constructor.
 */
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDatabase : IActivityReportDatabase
    {
        public SqlActivityReportDatabase(ISqlDatabaseProvider databaseProvider, ISqlActivityReportDatabaseProvider activityReportDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityReportDatabaseProvider, SqlReportingDatabase reportingDatabase)
        {
        }
    }
}
