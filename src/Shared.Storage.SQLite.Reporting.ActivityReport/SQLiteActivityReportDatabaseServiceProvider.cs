/*
 * Registers the SQLite activity report database with Autofac. The document database pieces are
 * registered on the activity report connection string, so their Document tables live in the same
 * database. IActivityReportDatabase is built from the SQLite provider, an entity report provider
 * and a reporting database that wraps a document database. The schema updater runs the entity
 * report and activity report scripts together, with {tablePrefix} replaced by Ar_.
 */
using System;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Sequences;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    [DatabaseServiceProvider("SQLite", "ActivityReport")]
    public class SQLiteActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// The cache is created on first use and captured by the factory below, so every
        /// IActivityReportDatabase that this instance's registration produces shares one cache.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache =
            new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();
            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString);
            // Autofac runs this lambda at each resolve, not now, so the providers it resolves may
            // be registered after it.
            builder.Register(c => new SqlActivityReportDatabase(c.Resolve<SQLiteDatabaseProvider>(),
                                                                c.Resolve<ISqlActivityReportDatabaseProvider>(),
                                                                new SQLiteEntityReportDatabaseProvider(
                                                                    SQLiteActivityReportDatabaseProvider.TablePrefix),
                                                                new SqlReportingDatabase(
                                                                    new SqlDocumentDatabase(
                                                                        c.Resolve<SQLiteDocumentDatabaseProvider>(),
                                                                        c.Resolve<SQLiteSequence>()), _entityReportCache.Value))).As<IActivityReportDatabase>();
            builder.RegisterType<SQLiteActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();
            builder.RegisterDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionString, "ActivityReport", new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", SQLiteActivityReportDatabaseProvider.TablePrefix)));
        }
    }
}
