/*
 * Builds the column layout of the activity report table, named by the given prefix followed by
 * Activity, so prefix Rpt gives RptActivity. Columns are listed in a fixed order with their CLR
 * types, and the local and UTC start and end times are held as strings.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTables
    {
        public static DbTable ActivityTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Activity",
                DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("ActivityId"), DbColumn.Create<string>("Name"),
                DbColumn.Create<int>("GroupId"), DbColumn.Create<int>("GroupListId"), DbColumn.Create<bool>("IsActive"),
                DbColumn.Create<string>("StartLocalTime"), DbColumn.Create<string>("StartUtcTime"),
                DbColumn.Create<string>("EndLocalTime"), DbColumn.Create<string>("EndUtcTime"), DbColumn.Create<string>("Notes"),
                DbColumn.Create<int>("RelatedActivityId"), DbColumn.Create<string>("SourceId"),
                DbColumn.Create<int>("CurrentChangeSequence"), DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other"));
        }
    }
}
