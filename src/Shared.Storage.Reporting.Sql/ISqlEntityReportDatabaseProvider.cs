/*
 * Declares no members; report database constructors take it as a dependency.
 */
namespace Shared.Storage.Reporting.Sql
{
    public interface ISqlEntityReportDatabaseProvider
    {
    }
}
