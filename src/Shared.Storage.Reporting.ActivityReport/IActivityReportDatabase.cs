/*
 * Declares no members; SqlActivityReportDatabase implements it.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public interface IActivityReportDatabase
    {
    }
}
