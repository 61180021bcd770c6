/*
 * Time buckets used by group time tables: hour, day or month.
 */
namespace Shared.Storage.Reporting.GroupReport
{
    public enum GroupReportTimeGrouping
    {
        Hour,
        Day,
        Month
    }
}
