/*
 * Builds SQLite command text for the group report store, using TablePrefix in its table names. It
 * covers lookups, updates and garbage collection on the common group and common group list tables,
 * and reads, writes, copies and moves on the hour-keyed group time tables. Most methods return
 * text with @-named parameters that the caller binds; others write ids, hours or escaped key
 * hashes straight into the SQL as literals. The aggregate queries share one shape: a union all
 * with one branch per time table and its hour ranges, wrapped in an outer select that filters by
 * report, group, weekday or hour of day and sums TotalSeconds. Day, week, month and year buckets
 * are computed in SQL from the integer Hour column, with shiftDayStart moving the day boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.GroupReport;
using Shared.Storage.Reporting.GroupReport.Sql;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.SQLite.Reporting.GroupReport
{
    public class SQLiteGroupReportDatabaseProvider : ISqlGroupReportDatabaseProvider
    {
        /// <summary>
        /// Every table name this class builds starts with this prefix, including the ones passed to
        /// GroupReportTables.
        /// </summary>
        public static readonly string TablePrefix = "Gr_";

        /// <summary>
        /// Table definitions are built once per instance from the shared prefix, so they agree with
        /// the names written into the SQL below.
        /// </summary>
        public DbTable CommonGroupTable { get; } = GroupReportTables.CommonGroupTable(TablePrefix);
        public DbTable CommonGroupListTable { get; } = GroupReportTables.CommonGroupListTable(TablePrefix);

        public SQLiteGroupReportDatabaseProvider(
            IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // The connection string is resolved once here and exposed unchanged through
            // ConnectionString.
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString(
                "GroupReport", DatabaseTypes.Reporting, "ManicTimeReports.db");
            // Builds one week-bucketing template per weekday; {{0}} and {{1}} survive
            // interpolation as {0} and {1}, which GetDateSql later fills with the hour column and
            // shiftDayStart. The offset is ((7 - d) / 7 * 7 + d - 1) * 24 in integer math: Monday
            // (1) gives 0, Tuesday (2) gives 24, Saturday (6) gives 120 and Sunday (0) gives 144.
            // For a shifted hour of 200, Monday gives 200 / 168 * 168 + 0 = 168, and Sunday gives
            // (200 - 144) / 168 * 168 + 144 = 144.
            _weekSql = ArrayExtensions.Through(0, 7)
                .ToDictionary(
                    d => (DayOfWeek)d,
                    d => $"(({{0}} - {{1}}) - {((7 - d) / 7 * 7 + d - 1) * 24}) / 168 * 168 + {((7 - d) / 7 * 7 + d - 1) * 24}");
        }

        public string ConnectionString { get; }

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
                $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// queryIndex is appended to every parameter name so several updates can share one command;
        /// a null index interpolates as nothing and leaves the plain names.
        /// </summary>
        public string UpdateCommonGroupSql(int? queryIndex)
        {
            return
                $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Anti-join: deletes a common group row when no Group row has the same ReportGroupType and
        /// KeyHash, which the left join shows as a null gtg.ReportGroupType.
        /// </summary>
        public string CollectCommonGroupGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroup where CommonId in " +
                   $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
                   $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                   $"where gtg.ReportGroupType is null)";
        }

        /// <summary>
        /// Same shape as GetCommonGroupIdsSql, but on the common group list table.
        /// </summary>
        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
                   $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Unlike UpdateCommonGroupSql, there is no index suffix, so only one list update fits in a
        /// command.
        /// </summary>
        public string UpdateCommonGroupListSql()
        {
            return $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, " +
                   $"[Key] = @Key, Name = @Name, Color = @Color where CommonId = @CommonId";
        }

        /// <summary>
        /// Removes common group list rows that no GroupList row refers to by ReportGroupType and
        /// KeyHash.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroupList where CommonId in " +
                   $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
                   $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                   $"where gtgl.ReportGroupType is null)";
        }

        public DbTable GroupTimeTable(
            GroupReportTimeTableRule timeTableRule,
            byte reportGroupType)
        {
            return GroupReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(
            GroupReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                   $"and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))})";
        }

        public string GetGroupTimeDuplicatesSql(
            GroupReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return
                $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
                $"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
                $"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        /// <summary>
        /// All values are written in as integer literals rather than parameters; the DayOfWeek term
        /// is only added when dayOfWeek has a value.
        /// </summary>
        public string UpdateGroupTimeSql(
            GroupReportTimeTableRule timeTableRule, byte reportGroupType, int reportId, int hour, int? dayOfWeek, int commonId,
            int totalSeconds)
        {
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                   $"where ReportId = {reportId} and " +
                   $"Hour = {hour} and " +
                   (dayOfWeek.HasValue ? $"DayOfWeek = {dayOfWeek} and " : string.Empty) +
                   $"CommonId = {commonId}";
        }

        public string DeleteGroupTimeSql(
            GroupReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", string.Empty, queryIndex?.ToString())} and " +
                   $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Deletes every hour row of one group within one report.
        /// </summary>
        public string DeleteGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId and CommonId = @CommonId";
        }

        /// <summary>
        /// Hour-limited variant: only the listed @-parameter hours are removed, plus the DayOfWeek
        /// match when the table has one.
        /// </summary>
        public string DeleteGroupTimesSql(
            GroupReportTimeTableRule timeTableRule, byte reportGroupType,
            IEnumerable<string> hourParameters)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) " +
                   $"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(
            GroupReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            return $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}" +
                   $"(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                   $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                   $"where CommonId = @OldCommonId";
        }

        /// <summary>
        /// Reassigns rows in place within one table; GetGroupTimeDuplicatesSql finds the hours
        /// where both ids already have rows.
        /// </summary>
        public string MoveGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"set CommonId = @NewCommonId where CommonId = @OldCommonId";
        }

        /// <summary>
        /// The actual statement comes from the shared SQLite helper, given this table's name and
        /// its Hour column.
        /// </summary>
        public string CollectTimeGarbageSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(
                GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        public string GetCommonGroupListSql()
        {
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color from {TablePrefix}CommonGroupList " +
                   $"where ReportGroupType = @ReportGroupType and [Key] like @KeyStart";
        }

        /// <summary>
        /// The ids are written into the IN list as integer literals.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color from {TablePrefix}CommonGroupList " +
                   $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// Builds the tag-list time query: one union all branch per TagListBy{TimeGrouping} table,
        /// each limited to its hour ranges and the optional hour-of-day and weekday filters, then
        /// summed per CommonId plus the extra group-by columns.
        /// </summary>
        public string GetQueryTimesSql(
            int[] reportIds, string selectColumns, string groupByColumns,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            Dictionary<int, GroupReportCommonGroupList> groupLists, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            var commonColumnGroup = string.IsNullOrEmpty(groupByColumns) ? "CommonId" : "CommonId, " + groupByColumns;
            var commonColumnSelect = string.IsNullOrEmpty(selectColumns) ? "CommonId" : "CommonId, " + selectColumns;
            // The outer where filters on ReportId, so each branch must expose it; it is added only
            // when the select columns do not already name it, to avoid selecting the column twice.
            var reportColumnSelect = commonColumnSelect.Contains("ReportId") ? string.Empty : "ReportId, ";
            var builder = new StringBuilder();

            builder.AppendLine("select {0}, sum(TotalSeconds) TotalSeconds", commonColumnGroup);
            builder.AppendLine("from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                // Branches after the first are joined with union all, which keeps duplicate rows
                // so that every row's seconds count in the sum.
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                // HourSign text is placed directly before TotalSeconds, so each table key sets how
                // its branch contributes to the sum.
                builder.AppendLine("select {0}{1}, {2}TotalSeconds", reportColumnSelect, commonColumnSelect, item.Key.HourSign);
                builder.AppendLine("from {0} where ", $"{TablePrefix}TagListBy{item.Key.TimeGrouping}");
                // The hour ranges are ORed together. GetHourOfDaySql and GetDayOfWeekSql return
                // null when their filter is absent, and those nulls are dropped before the parts
                // are parenthesised and ANDed.
                var parts = new[]
                            {
                                string.Join(
                                " or ",
                                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")),
                                GetHourOfDaySql(hoursOfDay),
                                GetDayOfWeekSql(daysOfWeek, shiftDayStart)
                            };
                builder.AppendLine(string.Join(" and ", parts.Where(f => f != null).Select(f => $"({f})")));
            }
            builder.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");

            // An empty groupLists dictionary means no CommonId restriction at all, not an empty
            // result.
            if (groupLists.Count > 0)
            {
                builder.AppendLine(" and CommonId in ({0})", string.Join(",", groupLists.Keys));
            }

            builder.AppendLine("group by CommonId, {0}", commonColumnGroup);
            return builder.ToString();
        }

        /// <summary>
        /// Hour of the shifted day, aliased Date; with shiftDayStart 4, Hour 28 gives 24 % 24 = 0.
        /// </summary>
        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            return $"(Hour - {shiftDayStart})% 24 Date";
        }

        /// <summary>
        /// A null array means no filter, and callers drop the null. The test uses Hour % 24 without
        /// the day shift, so Hour 50 counts as hour 2.
        /// </summary>
        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            if (hoursOfDay == null)
            {
                return null;
            }
            return $"Hour % 24 in ({string.Join(",", hoursOfDay)})";
        }

        /// <summary>
        /// The shifted day number plus one, mod 7, is compared with DayOfWeek values (Sunday = 0).
        /// With shift 0, Hour 130 gives 130 / 24 + 1 = 6, which is Saturday; the same day numbering
        /// puts Monday at offset 0 in _weekSql.
        /// </summary>
        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            return daysOfWeek == null
                ? null
                : $"((Hour - {shiftDayStart}) / 24 + 1) % 7 in ({string.Join(",", daysOfWeek.Cast<int>())})";
        }

        /// <summary>
        /// Returns a SQL expression that truncates hourColumn to the start of its bucket, still
        /// measured in shifted hours.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            switch (dateType)
            {
                case GroupByTime.Day:
                    // With shiftDayStart 4 and Hour 50: (50 - 4) / 24 * 24 = 24.
                    return $"({hourColumn} - {shiftDayStart}) / 24 * 24";
                case GroupByTime.Week:
                    // Fills the template built in the constructor for the chosen first weekday.
                    return string.Format(_weekSql[firstDayOfWeek], hourColumn, shiftDayStart);
                case GroupByTime.Month:
                    // Subtracts the constant from the shifted hour and adds the rest as hours to
                    // '1900-01-01'. It then reads that date's month and year, rebuilds the first
                    // day of that month from '1900-01-01', converts it back to hours through the
                    // difference of strftime('%s') values divided by 3600, and adds the constant
                    // again.
                    return
                        $"((strftime('%s', date(date('1900-01-01','+'||(strftime('%m',date('1900-01-01','+'||(({hourColumn} - {shiftDayStart}) - 16646280) || ' hour'))-1)||' month'),'+'||(strftime('%Y',date('1900-01-01','+'||(({hourColumn} - {shiftDayStart}) - 16646280) || ' hour'))-1900)||' year'))-strftime('%s','1900-01-01'))/3600)+16646280";
                case GroupByTime.Year:
                    // Same round trip as the month case, but only the year is kept, so the result
                    // is the hour at which that year starts.
                    return
                        $"(strftime('%s', date('1900-01-01', '+' || (strftime('%Y', date('1900-01-01', '+' || (({hourColumn} - {shiftDayStart}) - 16646280) || ' hour')) - 1900) || ' year')) - strftime('%s', '1900-01-01')) / 3600 + 16646280";
                default:
                    // Any other GroupByTime value has no SQL mapping and is rejected.
                    throw new ArgumentOutOfRangeException(nameof(dateType));
            }
        }

        /// <summary>
        /// Key hashes are written in as quoted literals with embedded single quotes doubled.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32 " +
                   $"from {TablePrefix}CommonGroup " +
                   $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h?.Replace("'", "''")}'"))}) " +
                   $"and ReportGroupType = {reportGroupType}";
        }

        /// <summary>
        /// Returns one total of TotalSeconds over all branches, after the report, weekday and
        /// hour-of-day filters.
        /// </summary>
        public string GetTotalHoursSql(
            int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var builder = new StringBuilder();

            builder.AppendLine("select sum(TotalSeconds) TotalSeconds from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                // Hour is selected in each branch because the outer weekday and hour-of-day
                // filters test it.
                builder.AppendLine($"select ReportId, Hour, {item.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(item.Key.TimeGrouping, reportGroupType)} where");
                builder.AppendLine(string.Join(
                    " or ",
                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")));
            }

            builder.AppendLine(") t where ");
            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            return builder.ToString();
        }

        /// <summary>
        /// Same union as GetTotalHoursSql, but summed per CommonId and cut to the maxResultCount
        /// largest totals.
        /// </summary>
        public string GetTopGroupsSql(
            int[] reportIds, byte reportGroupType, int maxResultCount, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var builder = new StringBuilder();

            builder.AppendLine("select CommonId, sum(TotalSeconds) TotalSeconds from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                builder.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(item.Key.TimeGrouping, reportGroupType)} where");
                builder.AppendLine(string.Join(
                    " or ",
                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")));
            }

            builder.AppendLine(") t where ");
            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));
            builder.AppendLine("group by CommonId");
            builder.AppendLine("order by TotalSeconds desc");
            builder.AppendLine($"limit {maxResultCount}");

            return builder.ToString();
        }

        /// <summary>
        /// The ReportId filter is always present; the weekday and hour filters drop out when their
        /// arrays are null. Each survivor is parenthesised before the terms are ANDed.
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int shiftDayStart)
        {
            var filters = new[]
                          {
                              $"ReportId in ({string.Join(",", reportIds)})",
                              GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                              GetHourOfDaySql(hoursOfDay)
                          };
            return string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})"));
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32 " +
                   $"from {TablePrefix}CommonGroup " +
                   $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        private string GetGroupTimeTableName(GroupReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return GroupReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// Builds one term per report group type and joins them with or. The unparenthesised and/or
        /// works because SQL binds and tighter, so {1: a, 2: b} reads as (type 1 with 'a') or (type
        /// 2 with 'b').
        /// </summary>
        public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroup ");
            builder.AppendLine("where {0}",
                string.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => $"'{kh?.Replace("'", "''")}'"))})")));
            return builder.ToString();
        }

        /// <summary>
        /// Totals per report; a null commonIds skips the CommonId filter, while the weekday and
        /// hour filters follow the same null rule as GetQueryFilters.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var builder = new StringBuilder();

            builder.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                builder.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(item.Key.TimeGrouping, reportGroupType)} where");
                builder.AppendLine(string.Join(
                    " or ",
                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")));
            }
            builder.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay)
            };
            builder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            builder.AppendLine("group by ReportId");
            return builder.ToString();
        }

        /// <summary>
        /// Totals per report and hour, with no weekday or hour-of-day filtering.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable)
        {
            var builder = new StringBuilder();

            builder.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                builder.AppendLine($"select ReportId, Hour, CommonId, {item.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(item.Key.TimeGrouping, reportGroupType)} where");
                builder.AppendLine(string.Join(
                    " or ",
                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")));
            }
            builder.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})"
            };
            builder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            builder.AppendLine("group by ReportId, Hour");
            return builder.ToString();
        }

        /// <summary>
        /// Totals per CommonId and date bucket. ReportId and Hour are selected in every branch only
        /// so the outer filters can test them; they are not grouped.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var builder = new StringBuilder();

            builder.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var firstQuery = true;
            foreach (var item in hourQueryByTable)
            {
                if (firstQuery)
                {
                    firstQuery = false;
                }
                else
                {
                    builder.AppendLine("union all");
                }
                // The bucket is computed inside each branch from the raw Hour, so Day already
                // reflects dateType, firstDayOfWeek and shiftDayStart before the union.
                builder.AppendLine($"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart)} Day, {item.Key.HourSign}TotalSeconds, Hour");
                builder.AppendLine($"from {GetGroupTimeTableName(item.Key.TimeGrouping, reportGroupType)} where");
                builder.AppendLine(string.Join(
                    " or ",
                    item.Value.Select(h => $"Hour between {(int)h.From} and {(int)h.To}")));
            }
            builder.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
                GetHourOfDaySql(hoursOfDay)
            };
            builder.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            builder.AppendLine("group by CommonId, Day");
            return builder.ToString();
        }

        /// <summary>
        /// Tables whose rule has no DayOfWeek column get neither the column nor its condition, so
        /// the same SQL builders serve both table layouts.
        /// </summary>
        private string GetDayOfWeekColumn(GroupReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn
                ? $", {columnPrefix}DayOfWeek"
                : string.Empty;
        }

        private string GetDayOfWeekCondition(
            GroupReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn
                ? $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek"
                : string.Empty;
        }

        /// <summary>
        /// Keyed by first weekday; each value is a format string with {0} for the hour column and
        /// {1} for shiftDayStart.
        /// </summary>
        private readonly Dictionary<DayOfWeek, string> _weekSql;
    }
}
