/*
 * Checks the SQLite storage layer. It covers pooled and unpooled databases, statements run through
 * connections and transactions, mapping of SQLite errors, and the startup code that creates each
 * database and records its schema version in a Registry table. The upgrade tests drive
 * SqlDatabaseUpdater directly against the core database with their own version scripts. They read
 * Registry back through ReadRegistry.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;
using Xunit;

namespace ManicTimeTests
{
    public class SQLiteStorageTests
    {
        [Fact]
        public void ConnectionsAndTransactionsRunStatementsOnPooledAndUnpooledDatabases()
        {
            using (var folder = new DataFolder())
            {
                var provider = folder.Container.Resolve<SQLiteDatabaseProvider>();
                var platform = folder.Container.Resolve<ISQLiteDatabaseProvider>();
                // The path survives the round trip through the connection string. The file is
                // created explicitly before the first connection opens.
                var connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(folder.Path, "Access.db"));
                Assert.Equal(Path.Combine(folder.Path, "Access.db"), platform.GetDatabasePath(connectionString));
                platform.CreateDatabase(platform.GetDatabasePath(connectionString));

                // false requests an unpooled database. It only creates the table, and its
                // connection is closed before the pooled instance is used.
                var unpooled = provider.GetDatabase(connectionString, false);
                using (var connection = unpooled.OpenConnectionAsync(CancellationToken.None).Result)
                {
                    connection.ExecuteNonQuery("create table Item(Id integer not null primary key, Name text not null)");
                }

                // Casting to the interface selects the overload without the pooling flag.
                ISqlDatabase pooled = ((ISqlDatabaseProvider)provider).GetDatabase(connectionString);
                var table = DbTable.Create("Item", DbColumn.Create<int>("Id"), DbColumn.Create<string>("Name"));
                using (var transaction = pooled.StartTransactionAsync(CancellationToken.None).Result)
                {
                    // Twelve rows in one call, with values in the column order of the table
                    // definition.
                    transaction.Insert(table, Enumerable.Range(1, 12).Select(i => new object[] { i, "item " + i }));
                    transaction.Commit();
                }
                // Deletes every row but is disposed without Commit, so the count below is still
                // 12.
                using (var transaction = pooled.StartTransactionAsync(CancellationToken.None).Result)
                {
                    transaction.ExecuteNonQuery("delete from Item");
                }

                using (var connection = pooled.OpenConnectionAsync(CancellationToken.None).Result)
                {
                    Assert.Equal(12L, connection.ExecuteScalar("select count(*) from Item"));
                    // Ids above 10 are 11 and 12, returned in id order.
                    Assert.Equal(new[] { "item 11", "item 12" },
                        connection.Query("select Name from Item where Id > @Id order by Id", r => r.GetString(0), DbQueryParameter.Create("Id", 10)));
                    Assert.Equal(1, connection.ExecuteNonQuery("update Item set Name = @Name where Id = 1", DbQueryParameter.Create("Name", "first")));

                    // Id 1 already exists, so the insert violates the primary key. The provider
                    // maps that exception to DuplicateValues and gives null for an exception that
                    // did not come from the database.
                    var duplicate = Assert.ThrowsAny<Exception>(() => connection.Insert(table, new[] { new object[] { 1, "again" } }));
                    Assert.Equal(SqlDatabaseExceptionType.DuplicateValues, provider.GetExceptionType(duplicate));
                    Assert.Null(provider.GetExceptionType(new InvalidOperationException()));
                }
            }
        }

        [Fact]
        public void StartCreatesEachDatabaseOnceAndRecordsEachVersion()
        {
            using (var folder = new DataFolder())
            {
                // DataFolder startup has already created the core and reports databases. The
                // version of each registered database is read here.
                var registry = ReadRegistry(folder);
                Assert.Equal(new[] { "Document", "Sequence", "Timeline" }, registry.Core.Select(r => r.Name));
                Assert.Equal(new[] { "ActivityReport", "Document", "GroupReport", "Sequence" }, registry.Reports.Select(r => r.Name));
                Assert.All(registry.Core.Concat(registry.Reports), r => Assert.Equal("1.0.0.0", r.Version));
                // The core file's write time is captured so the restart can be shown not to
                // rewrite it.
                var coreWritten = File.GetLastWriteTimeUtc(folder.CorePath);

                // Startup runs again on the existing files. An unchanged registry and an unchanged
                // write time show that nothing was recreated or upgraded.
                folder.Restart();

                Assert.Equal(registry.Core, ReadRegistry(folder).Core);
                Assert.Equal(registry.Reports, ReadRegistry(folder).Reports);
                Assert.Equal(coreWritten, File.GetLastWriteTimeUtc(folder.CorePath));
            }
        }

        [Fact]
        public void ExistingDatabaseIsUpgradedOnATemporaryCopyWithOnlyTheNewScripts()
        {
            using (var folder = new DataFolder())
            {
                var connectionString = SQLiteHelper.CreateConnectionString(folder.CorePath);
                var updater = new SqlDatabaseUpdater(
                    folder.Container.Resolve<SQLiteDatabaseUpdateProviderFactory>(),
                    folder.Container.Resolve<SQLiteDatabaseRegistryTableProvider>(),
                    connectionString, "Sequence", new ISqlDatabaseVersionUpdater[]
                    {
                        new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), "create table Sequence(Name text)"),
                        new SqlScriptDatabaseVersionUpdater(new Version(1, 1, 0, 0), "alter table Sequence add column Note text")
                    });

                // Files already in Temp are counted so the copy made by the upgrade can be
                // detected.
                var backups = Directory.GetFiles(Path.Combine(folder.Path, "Temp")).Length;

                updater.Update();
                updater.Update();

                Assert.Equal(backups + 1, Directory.GetFiles(Path.Combine(folder.Path, "Temp")).Length);
                Assert.Contains(("Sequence", "1.1.0.0"), ReadRegistry(folder).Core);
                var database = folder.Container.Resolve<SQLiteDatabaseProvider>().GetDatabase(connectionString, false);
                using (var connection = database.OpenConnectionAsync(CancellationToken.None).Result)
                {
                    // The query only succeeds if the Note column was added. It counts 0 because no
                    // row sets Note.
                    Assert.Equal(0L, connection.ExecuteScalar("select count(Note) from Sequence"));
                }
            }
        }

        [Fact]
        public void FailedUpgradeLeavesTheDatabaseAsItWas()
        {
            using (var folder = new DataFolder())
            {
                var updater = new SqlDatabaseUpdater(
                    folder.Container.Resolve<SQLiteDatabaseUpdateProviderFactory>(),
                    folder.Container.Resolve<SQLiteDatabaseRegistryTableProvider>(),
                    SQLiteHelper.CreateConnectionString(folder.CorePath), "Sequence", new ISqlDatabaseVersionUpdater[]
                    {
                        new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0), "create table Broken(")
                    });
                var before = ReadRegistry(folder);

                Assert.ThrowsAny<Exception>(() => updater.Update());

                // The registry still holds the versions recorded before the failed attempt.
                Assert.Equal(before.Core, ReadRegistry(folder).Core);
            }
        }

        /// <summary>
        /// Reads Registry from the core and reports files over unpooled connections. It returns
        /// (name, version) pairs sorted by key, with the "DatabaseVersion." prefix stripped so
        /// names compare directly.
        /// </summary>
        private static ((string Name, string Version)[] Core, (string Name, string Version)[] Reports) ReadRegistry(DataFolder folder)
        {
            var provider = folder.Container.Resolve<SQLiteDatabaseProvider>();
            (string, string)[] Read(string path)
            {
                using (var connection = provider.GetDatabase(SQLiteHelper.CreateConnectionString(path), false)
                    .OpenConnectionAsync(CancellationToken.None).Result)
                {
                    return connection.Query("select RegistryKey, Value from Registry order by RegistryKey",
                        r => (r.GetString(0).Replace("DatabaseVersion.", string.Empty), r.GetString(1)));
                }
            }
            return (Read(folder.CorePath), Read(folder.ReportsPath));
        }
    }
}
