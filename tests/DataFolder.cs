/*
 * Gives each test its own data folder and a running program on it. The constructor makes a fresh
 * folder under the temp directory and writes settings.json into it. It then starts the program's
 * Autofac container on that folder, which tests use to resolve services. Restart swaps the
 * container, and Dispose stops it and then deletes the folder. The assembly attribute runs test
 * collections one after another rather than in parallel.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using ManicTimeTracker.Mac;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Timelines;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManicTimeTests
{
    public sealed class DataFolder : IDisposable
    {
        /// <summary>
        /// This is a JSON property, not a full document. The default settings wrap it in braces. A
        /// test that passes its own settings leaves it out unless it adds it itself.
        /// </summary>
        public const string LocalStoreDisabled = "\"tracking.localStore.enabled\": false";

        public DataFolder(string settings = "{ " + LocalStoreDisabled + " }")
        {
            // A new GUID for each instance keeps the databases and logs of different tests in
            // separate folders.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ManicTimeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            File.WriteAllText(System.IO.Path.Combine(Path, "settings.json"), settings);
            // Program.Start takes the folder path. The container it returns must be handed back to
            // Program.Stop, which both Restart and Dispose do.
            Container = Program.Start(Path);
        }

        public string Path { get; }

        public IContainer Container { get; private set; }

        public string CorePath => System.IO.Path.Combine(Path, "ManicTimeCore.db");

        public string ReportsPath => System.IO.Path.Combine(Path, "ManicTimeReports.db");

        public void ExecuteOnTimelineDatabase(string sql)
        {
            // Resolves the database for the timeline provider's connection string, so the SQL runs
            // on the same file the timeline service writes to.
            var database = Container.Resolve<SQLiteDatabaseProvider>().GetDatabase(Container.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString);
            // The test code is synchronous, so it blocks on the open task with Result.
            using (var connection = database.OpenConnectionAsync(CancellationToken.None).Result)
            {
                connection.ExecuteNonQuery(sql);
            }
        }

        public void Restart()
        {
            // The old container is stopped before a new one starts on the same folder. Services
            // resolved before the restart still belong to the stopped container.
            Program.Stop(Container);
            Container = Program.Start(Path);
        }

        public void Dispose()
        {
            Program.Stop(Container);
            // Stop comes first, and only then is the folder and everything in it removed.
            Directory.Delete(Path, true);
        }
    }
}
