/*
 * Creates the updater provider for a given connection string. The factory holds three injected
 * storage services and passes them, along with itself and the connection string, to each new
 * SQLiteDatabaseUpdateProvider.
 */
using System.Data.Common;
using Oblatix.ManicTime.Common;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseUpdateProviderFactory(TempFileHandler tempFileHandler, ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider)
        {
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Returns a new provider on every call. Because the method is virtual, a derived factory
        /// can override it to return a different provider.
        /// </summary>
        public virtual IDatabaseUpdaterProvider Create(string connectionString)
        {
            return new SQLiteDatabaseUpdateProvider(this, _tempFileHandler, _provider, _databaseProvider, connectionString);
        }
    }
}
