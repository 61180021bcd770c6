/*
 * Runs the SQL that the SQLite group-report, activity-report, timeline and change-log index
 * providers build, inside one transaction on a database that a DataFolder sets up. Each test first
 * seeds rows, either with Insert or with a provider's own create statement. It then checks that
 * the provider's select, update, delete and garbage-collection statements return or leave the
 * expected rows. Report hours are stored as whole hours since DateTime.MinValue, so the Hour
 * helper converts test times to that integer scale. The transactions are disposed without calling
 * Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.GroupReport;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Reporting;
using Shared.Storage.SQLite.Reporting.ActivityReport;
using Shared.Storage.SQLite.Reporting.GroupReport;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes;
using Xunit;

namespace ManicTimeTests
{
    public class ReportAndIndexTests
    {
        /// <summary>
        /// Counts whole hours from DateTime.MinValue to the given time. The cast truncates, so
        /// 10:30 gives the same key as 10:00.
        /// </summary>
        private static int Hour(DateTime time) => (int)(time - DateTime.MinValue).TotalHours;

        /// <summary>
        /// Shorthand for a named statement parameter. Names here carry no @ prefix, while the
        /// placeholder arrays passed to GetEntriesSql and GetEntityIdsSql below do include it.
        /// </summary>
        private static DbQueryParameter P(string name, object value) => DbQueryParameter.Create(name, value);

        /// <summary>
        /// Resolves the shared SQLite provider from the folder's container and blocks on the async
        /// start. The caller owns the returned transaction and must dispose it.
        /// </summary>
        private static IDatabaseTransaction StartTransaction(DataFolder folder, string connectionString)
        {
            return folder.Container.Resolve<SQLiteDatabaseProvider>().GetDatabase(connectionString).StartTransactionAsync(CancellationToken.None).Result;
        }

        [Fact]
        public void GroupReportStatementsSelectGroupsTimesAndDates()
        {
            using (var folder = new DataFolder())
            {
                var provider = folder.Container.Resolve<SQLiteGroupReportDatabaseProvider>();
                // Built with the group report's table prefix, so the timeline and group tables it
                // addresses sit beside the common-group and time tables of the same provider.
                var entities = new SQLiteEntityReportDatabaseProvider(SQLiteGroupReportDatabaseProvider.TablePrefix);
                // The hour key that all time rows are placed around. hour + 1 is the next hour and
                // hour + 48 is two days later, so the day grouping below splits the rows into two
                // days.
                var hour = Hour(new DateTime(2024, 3, 15, 10, 0, 0));
                var byHour = new GroupReportTimeTableRule(GroupReportTimeGrouping.Hour, false);
                using (var transaction = StartTransaction(folder, provider.ConnectionString))
                {
                    // Seeds the timeline row of report 1. Column 2 of GetTimelineSql is expected
                    // to give back its name.
                    transaction.ExecuteNonQuery(entities.CreateTimelineSql(), P("ReportId", 1), P("TimelineKey", "t1"), P("PublishKey", null),
                        P("Name", "Applications"), P("SchemaName", "ManicTime/Applications"), P("SchemaVersion", "1.0"), P("BaseSchemaName", null),
                        P("BaseSchemaVersion", null), P("OwnerId", null), P("Other", null));
                    // Two report groups of report 1, with ids 1 and 2. GetGroupsSql with G1 = 2 is
                    // expected to return only the second.
                    transaction.Insert(entities.GroupTable, new[]
                    {
                        new object[] { 1, 1, 0, "h1", "word", "Word", "#0000ff", false, null, null, null, "app", "s1", 1, 0, null },
                        new object[] { 1, 2, 0, "h2", "mail", "Mail", "#ff0000", false, null, null, null, "app", "s2", 2, 0, null }
                    });
                    // Common groups 10, 11 and 12, keyed by h1, h2 and h3. No time row refers to
                    // 12, and the common-group garbage collection at the end is expected to remove
                    // it.
                    transaction.Insert(provider.CommonGroupTable, new[]
                    {
                        new object[] { 10, 0, "h1", "app", "word", "Word", "#0000ff", null, null },
                        new object[] { 11, 0, "h2", "app", "mail", "Mail", "#ff0000", null, null },
                        new object[] { 12, 0, "h3", "app", "old", "Old", "#00ff00", null, null }
                    });
                    // Group 10 gets 600 and 300 seconds in two consecutive hours. Group 11 gets
                    // 1200 seconds two days later.
                    transaction.Insert(provider.GroupTimeTable(byHour, 0), new[]
                    {
                        new object[] { 1, hour, 10, 600 }, new object[] { 1, hour + 1, 10, 300 }, new object[] { 1, hour + 48, 11, 1200 }
                    });

                    Assert.Equal("Applications", transaction.Query(entities.GetTimelineSql(), r => r.GetString(2), P("ReportId", 1)).Single());
                    // The array names the placeholder the statement declares, and the parameter of
                    // the same name supplies the group id.
                    Assert.Equal(new[] { "Mail" }, transaction.Query(entities.GetGroupsSql(new[] { "G1" }), r => r.GetString(4), P("ReportId", 1), P("G1", 2)));
                    Assert.Equal(10L, transaction.Query(provider.GetCommonGroupIdsSql(new[] { "K1" }), r => r.GetInt64(0), P("ReportGroupType", 0), P("K1", "h1")).Single());
                    // No parameters are passed, so the keys end up in the statement text. h9
                    // matches no common group, so only h1's display name comes back.
                    Assert.Equal(new[] { "Word" }, transaction.Query(provider.GetGroupReportCommonGroupsSql(new[] { "h1", "h9" }, 0), r => r.GetString(5)));
                    // H1 matches only the first hour, so group 10 gives 600 rather than its 900
                    // total.
                    Assert.Equal(600L, transaction.Query(provider.GetGroupTimesSql(byHour, 0, new[] { "H1" }), r => r.GetInt64(2), P("ReportId", 1), P("H1", hour)).Single());

                    // Hour ranges are keyed by grouping and an empty string. The single range from
                    // hour to hour + 100 covers all three time rows.
                    var hours = new Dictionary<TableHourQueryKey, TableHourQuery[]>
                    {
                        [new TableHourQueryKey(GroupReportTimeGrouping.Hour, string.Empty)] = new[] { new TableHourQuery(hour, hour + 100) }
                    };
                    // Totals come back largest first: 11 has 1200 seconds and 10 has 600 + 300 =
                    // 900.
                    Assert.Equal(new[] { (11L, 1200L), (10L, 900L) },
                        transaction.Query(provider.GetTopGroupsSql(new[] { 1 }, 0, 5, hours, null, null, 0), r => (r.GetInt64(0), r.GetInt64(1))));
                    Assert.Equal(300L, transaction.ExecuteScalar(provider.GetTotalHoursSql(new[] { 1 }, 0, hours, null, new[] { 11 }, 0)));
                    // Group 10's two hours fall on one day, so they yield one row keyed by the
                    // hour at which that day starts. Group 11's row, 48 hours later, is keyed by
                    // the start of the day two days on.
                    Assert.Equal(new[] { (10L, (long)Hour(new DateTime(2024, 3, 15))), (11L, (long)Hour(new DateTime(2024, 3, 17))) },
                        transaction.Query(provider.GetTotalSecondsByReportDaySql(new[] { 1 }, new[] { 10, 11 }, 0, hours, GroupByTime.Day, DayOfWeek.Monday, null, 0),
                            r => (r.GetInt64(0), r.GetInt64(1))));
                    // Common ids 20 and 21 each get a row in the same hour. Only 20 is in the
                    // tag-list dictionary below, so only its 60 seconds are expected.
                    transaction.Insert(DbTable.Create("Gr_TagListByHour", DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("Hour"),
                        DbColumn.Create<int>("CommonId"), DbColumn.Create<int>("TotalSeconds")), new[] { new object[] { 1, hour, 20, 60 }, new object[] { 1, hour, 21, 90 } });
                    var tagLists = new Dictionary<int, GroupReportCommonGroupList> { [20] = new GroupReportCommonGroupList() };
                    Assert.Equal(new[] { (20L, 60L) }, transaction.Query(provider.GetQueryTimesSql(new[] { 1 }, null, null, hours, tagLists, null, null, 0),
                        r => (r.GetInt64(0), r.GetInt64(1))));

                    // Expected start of the period that contains the test hour, for each grouping.
                    // The week's start moves with the chosen first weekday: the Monday before for
                    // Monday, the Sunday before for Sunday.
                    var expectedDates = new Dictionary<(GroupByTime, DayOfWeek), DateTime>
                    {
                        [(GroupByTime.Day, DayOfWeek.Monday)] = new DateTime(2024, 3, 15),
                        [(GroupByTime.Week, DayOfWeek.Monday)] = new DateTime(2024, 3, 11),
                        [(GroupByTime.Week, DayOfWeek.Sunday)] = new DateTime(2024, 3, 10),
                        [(GroupByTime.Month, DayOfWeek.Monday)] = new DateTime(2024, 3, 1),
                        [(GroupByTime.Year, DayOfWeek.Monday)] = new DateTime(2024, 1, 1)
                    };
                    foreach (var expected in expectedDates)
                    {
                        // GetDateSql yields an expression over the named parameter. It is wrapped
                        // in a bare select so the scalar is the period start on the hour scale.
                        Assert.Equal((long)Hour(expected.Value),
                            transaction.ExecuteScalar($"select {provider.GetDateSql("@Hour", expected.Key.Item1, expected.Key.Item2, 0)}", P("Hour", hour)));
                    }
                    // A grouping value outside the enum's members is rejected while the SQL is
                    // being built, before anything runs.
                    Assert.Throws<ArgumentOutOfRangeException>(() => provider.GetDateSql("Hour", (GroupByTime)9, DayOfWeek.Monday, 0));

                    // Common group 12, the only one with no time row, is the one expected to
                    // disappear.
                    transaction.ExecuteNonQuery(provider.CollectCommonGroupGarbageSql());
                    Assert.Equal(new[] { 10L, 11L }, transaction.Query($"select CommonId from {provider.CommonGroupTable.Name} order by CommonId", r => r.GetInt64(0)));
                    // Both groups of report 1 are expected to be removed by this statement.
                    transaction.ExecuteNonQuery(entities.CollectGroupGarbageSql(), P("ReportId", 1));
                    Assert.Equal(0L, transaction.ExecuteScalar($"select count(*) from {entities.GroupTable.Name}"));
                }
            }
        }

        [Fact]
        public void ActivityReportStatementsSelectActivitiesInTheRange()
        {
            using (var folder = new DataFolder())
            {
                var provider = folder.Container.Resolve<SQLiteActivityReportDatabaseProvider>();
                using (var transaction = StartTransaction(folder, provider.ConnectionString))
                {
                    // Three activities of report 1 with local start and end text. The third one is
                    // marked inactive.
                    transaction.Insert(provider.ActivityTable, new[]
                    {
                        new object[] { 1, 1, "morning", 1, null, true, "2024-03-15 09:00", null, "2024-03-15 10:00", null, null, null, "s1", 1, 0, null },
                        new object[] { 1, 2, "noon", 1, null, true, "2024-03-15 12:00", null, "2024-03-15 13:00", null, null, null, "s2", 2, 0, null },
                        new object[] { 1, 3, "away", 1, null, false, "2024-03-15 14:00", null, "2024-03-15 18:00", null, null, null, "s3", 3, 0, null }
                    });

                    // The 11:00–15:00 window overlaps the noon and afternoon activities but not
                    // the one that ends at 10:00. The inactive activity is returned as well.
                    Assert.Equal(new[] { "noon", "away" }, transaction.Query(provider.GetActivitiesSql(new[] { "R1" }), r => r.GetString(2),
                        P("R1", 1), P("FromTime", "2024-03-15 11:00"), P("ToTime", "2024-03-15 15:00")));
                    // The expected last end is 13:00, not the 18:00 end of the inactive activity.
                    Assert.Equal(("2024-03-15 09:00", "2024-03-15 13:00"), transaction.Query(provider.GetFirstLastActivitiesSql(new[] { "R1" }),
                        r => (r.GetString(1), r.GetString(2)), P("R1", 1)).Single());

                    // The update statement takes every column as a parameter and reports one
                    // affected row for the existing activity 2.
                    Assert.Equal(1, transaction.ExecuteNonQuery(provider.UpdateActivitySql(), P("ReportId", 1), P("ActivityId", 2), P("Name", "lunch"),
                        P("GroupId", 1), P("GroupListId", null), P("IsActive", true), P("StartLocalTime", "2024-03-15 12:00"), P("StartUtcTime", null),
                        P("EndLocalTime", "2024-03-15 13:30"), P("EndUtcTime", null), P("Notes", null), P("RelatedActivityId", null),
                        P("CurrentChangeSequence", 4), P("CurrentChangeRandomValue", 0), P("Other", null)));
                    Assert.Equal(1, transaction.ExecuteNonQuery(provider.DeleteActivitySql(), P("ReportId", 1), P("ActivityId", 1)));
                    // After the update and the delete, the whole-day window returns the renamed
                    // activity 2 and activity 3.
                    Assert.Equal(new[] { "lunch", "away" }, transaction.Query(provider.GetActivitiesSql(new[] { "R1" }), r => r.GetString(2),
                        P("R1", 1), P("FromTime", "2024-03-15 00:00"), P("ToTime", "2024-03-16 00:00")));

                    // Expected to remove every remaining activity row of report 1.
                    transaction.ExecuteNonQuery(provider.CollectActivityGarbageSql(), P("ReportId", 1));
                    Assert.Equal(0L, transaction.ExecuteScalar($"select count(*) from {provider.ActivityTable.Name}"));
                }
            }
        }

        [Fact]
        public void ChangeLogIndexStatementsRunOnTheTablesTheirScriptsCreate()
        {
            using (var folder = new DataFolder())
            {
                var index = folder.Container.Resolve<SQLiteChangeLogIndexDatabaseProvider>();
                // The index providers are resolved by interface and cast to their SQLite classes.
                // The cast throws if the container maps an interface to another type.
                var key = (SQLiteChangeLogEntityKeyIndexDatabaseProvider)folder.Container.Resolve<ISqlChangeLogEntityKeyIndexDatabaseProvider>();
                var reference = (SQLiteChangeLogEntityReferenceIndexDatabaseProvider)folder.Container.Resolve<ISqlChangeLogEntityReferenceIndexDatabaseProvider>();
                var byId = (SQLiteChangeLogEntityChangeByEntityIdIndexDatabaseProvider)folder.Container.Resolve<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>();
                var byTypeAndId = (SQLiteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider)folder.Container.Resolve<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>();
                var timeline = folder.Container.Resolve<SQLiteTimelineDatabaseProvider>();
                // Every table name below is derived from this key.
                const string changeLogKey = "6f1c-42";

                using (var transaction = StartTransaction(folder, index.ConnectionString))
                {
                    // Local helper: derives the index table name for the change-log key and index
                    // name, and puts it in place of the {TableName} placeholder in the script. It
                    // then runs the script and returns the name for the statement builders.
                    string Create(string indexName, string script)
                    {
                        var tableName = index.GetChangeLogIndexTableName(changeLogKey, indexName);
                        transaction.ExecuteNonQuery(script.Replace("{TableName}", tableName));
                        return tableName;
                    }
                    var keyTable = Create("EntityKey", key.CreateIndexTableSqlScript());
                    var referenceTable = Create("EntityReference", reference.CreateIndexTableSqlScript());
                    var byIdTable = Create("EntityChangeByEntityId", byId.CreateIndexTableSqlScript());
                    var byTypeAndIdTable = Create("EntityChangeByEntityTypeAndId", byTypeAndId.CreateIndexTableSqlScript());
                    // The change table is created as well, so GetChangeLogTablesSql below has
                    // exactly one change-log table to find.
                    transaction.ExecuteNonQuery(timeline.CreateChangeLogChangeTableSql(changeLogKey));

                    transaction.ExecuteNonQuery(key.CreateEntitySql(keyTable), P("EntityType", 2), P("EntityKeyHash", "abc"), P("CurrentChangeSequence", 5), P("EntityId", 7));
                    Assert.Equal((5L, 7L), transaction.Query(key.GetSql(keyTable), r => (r.GetInt64(0), r.GetInt64(1)), P("EntityType", 2), P("EntityKeyHash", "abc")).Single());
                    // Inserting the same type and hash a second time must fail, so the key index
                    // holds at most one row per type and hash.
                    Assert.ThrowsAny<Exception>(() => transaction.ExecuteNonQuery(key.CreateEntitySql(keyTable), P("EntityType", 2), P("EntityKeyHash", "abc"), P("CurrentChangeSequence", 6), P("EntityId", 8)));
                    Assert.Equal(1, transaction.ExecuteNonQuery(key.DeleteEntitySql(keyTable), P("EntityType", 2), P("EntityKeyHash", "abc")));

                    transaction.ExecuteNonQuery(reference.CreateEntitySql(referenceTable), P("EntityId", 1), P("ReferencedByEntityId", 9));
                    Assert.Equal(1L, transaction.ExecuteScalar(reference.GetEntityIdSql(referenceTable), P("EntityId", 1)));
                    Assert.Equal(1, transaction.ExecuteNonQuery(reference.DeleteEntitySql(referenceTable), P("EntityId", 1), P("ReferencedByEntityId", 9)));
                    // Once the only reference row is deleted, the lookup finds no row and
                    // ExecuteScalar returns null.
                    Assert.Null(transaction.ExecuteScalar(reference.GetEntityIdSql(referenceTable), P("EntityId", 1)));

                    // Create-or-update: the second call for entity 3 replaces sequence 1 with 4
                    // instead of adding a row. A single (3, 4) therefore comes back, and E2 = 5
                    // matches nothing.
                    transaction.ExecuteNonQuery(byId.CreateOrUpdateEntitySql(byIdTable), P("EntityId", 3), P("CurrentChangeSequence", 1), P("CurrentChangeType", 0));
                    transaction.ExecuteNonQuery(byId.CreateOrUpdateEntitySql(byIdTable), P("EntityId", 3), P("CurrentChangeSequence", 4), P("CurrentChangeType", 1));
                    Assert.Equal((3L, 4L), transaction.Query(byId.GetEntriesSql(byIdTable, new[] { "@E1", "@E2" }), r => (r.GetInt64(0), r.GetInt64(1)), P("E1", 3), P("E2", 5)).Single());

                    foreach (var id in new[] { 1, 2, 3 })
                    {
                        // Entities 1 and 2 are type 1 and entity 3 is type 2. Each entity's id
                        // doubles as its change sequence.
                        transaction.ExecuteNonQuery(byTypeAndId.CreateEntitySql(byTypeAndIdTable), P("EntityId", id), P("EntityType", id == 3 ? 2 : 1),
                            P("CurrentChangeSequence", id), P("CurrentChangeType", 0), P("BaseState", null));
                    }
                    transaction.ExecuteNonQuery(byTypeAndId.UpdateEntitySql(byTypeAndIdTable), P("EntityId", 2), P("CurrentChangeSequence", 9), P("CurrentChangeType", 1));
                    // Only entity 2, now at sequence 9, is expected. Entity 1 lies below
                    // FromEntityId and entity 3 has another type.
                    Assert.Equal(new[] { (2L, 9L) }, transaction.Query(byTypeAndId.GetEntitiesSql(byTypeAndIdTable), r => (r.GetInt64(0), r.GetInt64(1)),
                        P("EntityType", 1), P("FromEntityId", 2), P("MaxCount", 10)));
                    // Both requested ids come back even though their types differ.
                    Assert.Equal(new[] { 1L, 3L }, transaction.Query(byTypeAndId.GetEntityIdsSql(byTypeAndIdTable, new[] { "@E1", "@E2" }), r => r.GetInt64(0), P("E1", 1), P("E2", 3)));

                    // The listing is sorted ordinally so the comparison does not depend on the
                    // order in which the tables are returned.
                    Assert.Equal(new[] { byIdTable, byTypeAndIdTable, keyTable, referenceTable },
                        transaction.Query(index.GetChangeLogIndexTablesSql(), r => r.GetString(0)).OrderBy(n => n, StringComparer.Ordinal));
                    Assert.Equal(new[] { timeline.GetChangeLogChangeTableName(changeLogKey) }, transaction.Query(timeline.GetChangeLogTablesSql(), r => r.GetString(0)));
                    // Entity 3's row is still in the by-id index, so the existence check returns
                    // 1.
                    Assert.Equal(1L, transaction.ExecuteScalar(index.ChangeLogIndexRowsExistSql(changeLogKey, "EntityChangeByEntityId")));
                    transaction.ExecuteNonQuery(index.DeleteTableSql(keyTable));
                    // Dropping the key index table leaves three index tables.
                    Assert.Equal(3, transaction.Query(index.GetChangeLogIndexTablesSql(), r => r.GetString(0)).Length);
                }
            }
        }
    }
}
