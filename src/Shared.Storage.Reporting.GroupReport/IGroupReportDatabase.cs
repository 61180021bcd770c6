/*
 * Declares no members; SqlGroupReportDatabase implements it.
 */
namespace Shared.Storage.Reporting.GroupReport
{
    public interface IGroupReportDatabase
    {
    }
}
