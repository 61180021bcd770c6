/*
 * Builds the column layouts of the group report tables, each named by adding a fixed suffix to the
 * given prefix. The common group and common group list tables lead with CommonId, the group table
 * with ReportId and GroupId, and the time tables with ReportId and Hour. GroupTimeTable shapes its
 * columns from a rule, and its name encodes both the report group type and the time grouping, so
 * each pair of those gets a separate table.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.GroupReport.Sql
{
    public static class GroupReportTables
    {
        public static DbTable CommonGroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroup",
                DbColumn.Create<int>("CommonId"), DbColumn.Create<byte>("ReportGroupType"), DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("GroupType"), DbColumn.Create<string>("Key"), DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"), DbColumn.Create<byte[]>("Icon16"), DbColumn.Create<byte[]>("Icon32"));
        }

        public static DbTable CommonGroupListTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroupList",
                DbColumn.Create<int>("CommonId"), DbColumn.Create<byte>("ReportGroupType"), DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"), DbColumn.Create<string>("Name"), DbColumn.Create<string>("Color"));
        }

        public static DbTable GroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Group",
                DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("GroupId"), DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"), DbColumn.Create<string>("Key"), DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"), DbColumn.Create<bool>("SkipColor"), DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"), DbColumn.Create<int>("FolderId"), DbColumn.Create<string>("GroupType"),
                DbColumn.Create<string>("SourceId"), DbColumn.Create<int>("CurrentChangeSequence"),
                DbColumn.Create<int>("CurrentChangeRandomValue"), DbColumn.Create<string>("Other"));
        }

        public static DbTable GroupTimeTable(string tablePrefix, GroupReportTimeTableRule rule, byte reportGroupType)
        {
            var hour = new[] { DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("Hour") };
            // This is an empty array when the rule excludes the column, so its spread below adds
            // nothing.
            var dayOfWeek = rule.ContainsDayOfWeekColumn ? new[] { DbColumn.Create<int>("DayOfWeek") } : new DbColumn[0];
            var total = new[] { DbColumn.Create<int>("CommonId"), DbColumn.Create<int>("TotalSeconds") };
            // The final column order is ReportId, Hour, DayOfWeek when present, CommonId,
            // TotalSeconds.
            return DbTable.Create(GetGroupTimeTableName(tablePrefix, rule.TimeGrouping, reportGroupType), [.. hour, .. dayOfWeek, .. total]);
        }

        public static string GetGroupTimeTableName(string tablePrefix, GroupReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            // The enum prints by name and the byte as a number, so prefix R, group type 2 and Day
            // give RGroupTime2ByDay.
            return $"{tablePrefix}GroupTime{reportGroupType}By{timeGrouping}";
        }
    }
}
