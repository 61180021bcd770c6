using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.Sequences
{
    public static class SQLiteSequenceContainerBuilderExtensions
    {
        public static void RegisterSQLiteSequence(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
        {
            // HashSet.Add returns false for a builder already recorded, so repeated calls skip the
            // duplicate type registrations.
            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterSQLiteStorage();
                builder.RegisterType<SQLiteSequence>();
            }

            builder.RegisterDatabaseUpdater(getConnectionString, "Sequence",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0));
        }

        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();
    }
}
