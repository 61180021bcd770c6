/*
 * Immutable pairing of a time grouping with whether its table has a DayOfWeek column;
 * GroupReportTables.GroupTimeTable reads both to name and shape a table.
 */
namespace Shared.Storage.Reporting.GroupReport
{
    public class GroupReportTimeTableRule
    {
        public GroupReportTimeTableRule(GroupReportTimeGrouping timeGrouping, bool containsDayOfWeekColumn)
        {
            TimeGrouping = timeGrouping;
            ContainsDayOfWeekColumn = containsDayOfWeekColumn;
        }

        public GroupReportTimeGrouping TimeGrouping { get; }

        public bool ContainsDayOfWeekColumn { get; }
    }
}
