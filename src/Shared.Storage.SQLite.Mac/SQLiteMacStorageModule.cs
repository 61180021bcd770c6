/*
 * Autofac module that makes MacSQLiteDatabaseProvider the container's ISQLiteDatabaseProvider.
 */
using Autofac;

namespace Shared.Storage.SQLite.Mac
{
    public class SQLiteMacStorageModule : Module
    {
        # region Module

        protected override void Load(ContainerBuilder builder)
        {
            // SingleInstance makes every resolve share one provider.
            builder
                .RegisterType<MacSQLiteDatabaseProvider>()
                .As<ISQLiteDatabaseProvider>()
                .SingleInstance();
        }

        # endregion Module
    }
}
