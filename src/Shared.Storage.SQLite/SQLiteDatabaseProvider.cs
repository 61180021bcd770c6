/*
 * Wraps the platform ISQLiteDatabaseProvider and creates SQLiteDatabase objects. A SQLiteDatabase
 * gets its connections either from a pool kept for each connection string or by opening a new
 * connection every time. Pools are kept in a concurrent dictionary keyed by the exact connection
 * string. Dispose disposes every pool, and after that any pooled GetDatabase call throws.
 */
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
    {
        private readonly ISQLiteDatabaseProvider _databaseProvider;
        private readonly ConcurrentDictionary<string, DbConnectionPool> _connectionPools = new ConcurrentDictionary<string, DbConnectionPool>();
        private bool _isDisposed;
        private readonly object _syncRoot = new object();

        public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Code that goes through the interface always gets the pooled variant.
        /// </summary>
        ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
        {
            return this.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            return _databaseProvider.GetExceptionType(ex);
        }

        public SQLiteDatabase GetDatabase(string connectionString, bool useConnectionPool = true)
        {
            // Without pooling, each acquire opens a new connection on a thread-pool task. If Open
            // fails, the connection is disposed before the exception is rethrown, so it does not
            // leak. Release simply disposes the connection. Only the pooled path checks for
            // disposal.
            if (!useConnectionPool)
            {
                return new SQLiteDatabase(
                    ct => Task.Run(() =>
                    {
                        var connection = _databaseProvider.CreateConnection(connectionString);
                        try
                        {
                            connection.Open();
                        }
                        catch
                        {
                            connection.Dispose();
                            throw;
                        }
                        return connection;
                    }, ct),
                    c => c.Dispose());
            }

            DbConnectionPool connectionPool;
            // The disposal check and GetOrAdd share the same lock as Dispose. This keeps a new
            // pool from being added after Dispose has already disposed the existing ones.
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(String.Empty, "Database factory has been disposed");
                }

                // The same string always maps to the same pool. Two strings that differ in text
                // get separate pools, even if they point to the same file.
                connectionPool = _connectionPools.GetOrAdd(connectionString, CreateConnectionPool);
            }

            return new SQLiteDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    return;
                }

                _connectionPools.Values.Each(cp => cp.Dispose());

                _isDisposed = true;
            }
        }

        private DbConnectionPool CreateConnectionPool(string connectionString)
        {
            // The last argument is the database file name without its extension. For example, a
            // path ending in ManicTimeCore.db gives ManicTimeCore.
            return new DbConnectionPool(
                () => _databaseProvider.CreateConnection(connectionString),
                1,
                10,
                TimeSpan.FromMinutes(1),
                Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString)));
        }
    }
}
