/*
 * Supplies one connection string through a get-only property.
 */
namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public interface ISqlActivityReportDatabaseProvider
    {
        string ConnectionString { get; }
    }
}
