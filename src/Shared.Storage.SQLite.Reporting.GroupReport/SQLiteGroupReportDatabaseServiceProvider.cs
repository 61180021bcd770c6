/*
 * Sets up SQLite storage for group reports in an Autofac container. It registers the shared SQLite
 * services, a sequence and a document database, and a SqlGroupReportDatabase exposed as both
 * IGroupReportDatabase and ICacheThings. It also registers a version updater for the group report
 * schema. The connection strings are read from ISqlGroupReportDatabaseProvider only when a
 * component is resolved, so the order of registrations inside RegisterServices does not matter.
 */
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.GroupReport;
using Shared.Storage.Reporting.GroupReport.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Sequences;
using System;

namespace Shared.Storage.SQLite.Reporting.GroupReport
{
    [DatabaseServiceProvider("SQLite", "GroupReport")]
    public class SQLiteGroupReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// Each SqlGroupReportDatabase that this registration builds gets a new instance, but all
        /// of them share this one cache. The cache is created on first resolve.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache = new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public SQLiteGroupReportDatabaseServiceProvider()
        {
        }

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();

            builder.RegisterSQLiteSequence(c => c.Resolve<ISqlGroupReportDatabaseProvider>().ConnectionString);

            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<ISqlGroupReportDatabaseProvider>().ConnectionString);

            builder.Register(c => new SqlGroupReportDatabase(
                c.Resolve<SQLiteDatabaseProvider>(),
                c.Resolve<ISqlGroupReportDatabaseProvider>(),
                new SQLiteEntityReportDatabaseProvider(SQLiteGroupReportDatabaseProvider.TablePrefix),
                c.Resolve<SQLiteSequence>(),
                new SqlReportingDatabase(new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()), _entityReportCache.Value)))
                .As<IGroupReportDatabase>()
                .As<ICacheThings>();

            builder.RegisterType<SQLiteGroupReportDatabaseProvider>().AsSelf().As<ISqlGroupReportDatabaseProvider>().SingleInstance();

            builder.RegisterDatabaseUpdater(c => c.Resolve<ISqlGroupReportDatabaseProvider>().ConnectionString, "GroupReport",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), (EntityReportDbScripts.V1_0_0_0 + GroupReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", SQLiteGroupReportDatabaseProvider.TablePrefix)));
        }
    }
}
