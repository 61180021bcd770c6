/*
 * Supplies SQL for the activity table of the SQLite activity report database, whose table names
 * carry the Ar_ prefix. It also holds the connection string, which it reads from settings once at
 * construction with the Reporting database type. The fetch queries take the names of report id
 * parameters and turn each name into a placeholder, so the caller binds one value per name.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.SQLite.Reporting;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    public class SQLiteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// The service provider also uses this prefix to fill {tablePrefix} in the schema scripts,
        /// so changing it renames both the queried tables and the created ones.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        public SQLiteActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("ActivityReport",
                DatabaseTypes.Reporting, "ManicTimeReports.db");
            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
        }

        public string ConnectionString { get; }

        public DbTable ActivityTable { get; }

        public string UpdateActivitySql()
        {
            return $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, " +
                                 "GroupListId = @GroupListId, IsActive = @IsActive, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence," +
                                 "CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string DeleteActivitySql()
        {
            return $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string CollectActivityGarbageSql()
        {
            // Delegates to the shared reporting helper, passing the table name and its ActivityId
            // key column.
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, GroupListId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix +
                "Activity " +
                $" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                "and StartLocalTime < @ToTime and EndLocalTime > @FromTime";
        }

        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters)
        {
            return "select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from " +
                   TablePrefix + "Activity " +
                   $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                   "and (IsActive is null or IsActive <> 0) group by ReportId";
        }
    }
}
