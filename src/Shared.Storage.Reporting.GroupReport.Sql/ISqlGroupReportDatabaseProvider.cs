/*
 * Supplies one connection string through a get-only property.
 */
namespace Shared.Storage.Reporting.GroupReport.Sql
{
    public interface ISqlGroupReportDatabaseProvider
    {
        string ConnectionString { get; }
    }
}
