/*
 * Immutable pair of a group time grouping and an hour sign string, both set in the constructor and
 * read-only afterwards.
 */
using Shared.Storage.Reporting.GroupReport;

namespace Shared.Storage.Reporting.ReportQueries
{
    public class TableHourQueryKey
    {
        public TableHourQueryKey(GroupReportTimeGrouping timeGrouping, string hourSign)
        {
            TimeGrouping = timeGrouping;
            HourSign = hourSign;
        }

        public GroupReportTimeGrouping TimeGrouping { get; }

        public string HourSign { get; }
    }
}
