/*
 * Takes the SQL document database and the entity report cache through its constructor.
 */
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.Sql
{
    public class SqlReportingDatabase
    {
        public SqlReportingDatabase(SqlDocumentDatabase documentDatabase, SqlEntityReportCache entityReportCache)
        {
        }
    }
}
