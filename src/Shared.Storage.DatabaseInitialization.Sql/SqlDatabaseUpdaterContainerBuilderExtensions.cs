/*
 * Registers a SqlDatabaseUpdater in an Autofac container. It resolves the provider factory and
 * registry table provider types and adds the connection string, database name and version updaters
 * that the caller passes in.
 */
using System;
using Autofac;
using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlDatabaseUpdaterContainerBuilderExtensions
    {
        public static void RegisterSqlDatabaseUpdater<TProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
            where TProviderFactory : ISqlDatabaseUpdaterProviderFactory
            where TRegistryTableProvider : IDatabaseRegistryTableProvider
        {
            // The connection string delegate runs inside the registration lambda, so it is
            // evaluated against the resolving context each time the updater is built, not when it
            // is registered.
            builder.Register(c => new SqlDatabaseUpdater(c.Resolve<TProviderFactory>(), c.Resolve<TRegistryTableProvider>(),
                getConnectionString(c), databaseName, updaters));
        }
    }
}
