using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite.Sequences;

namespace Shared.Storage.SQLite.DocumentDb
{
    public static class SQLiteDocumentDatabaseContainerBuilderExtensions
    {
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteDocumentDatabase(this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString)
        {
            builder.RegisterSQLiteStorage();
            builder.RegisterSQLiteSequence(getConnectionString);
            // The static set records builders already handled, so the provider type is registered
            // once per builder even when several databases call this method on the same builder.
            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterType<SQLiteDocumentDatabaseProvider>().SingleInstance();
            }
            builder.RegisterDatabaseUpdater(getConnectionString, "Document", new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0));
        }
    }
}
