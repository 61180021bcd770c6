/*
 * Declares no members; SqlReportingDatabase receives an instance through its constructor.
 */
namespace Shared.Storage.Reporting.Sql
{
    public class SqlEntityReportCache
    {
    }
}
