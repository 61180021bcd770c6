/*
 * Turns an injected function that opens connections and an action that releases them into
 * connection and transaction objects for the storage layer. The connection and transaction
 * wrappers get the same release action, so connections go back through it rather than being
 * disposed directly. The explicit ISqlDatabase methods only forward to the public methods, which
 * return the concrete SQLite types.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabase : ISqlDatabase
    {
        private readonly Func<CancellationToken, Task<IDbConnection>> _openConnectionAsync;
        private readonly Action<IDbConnection> _releaseConnection;

        public SQLiteDatabase(
            Func<CancellationToken, Task<IDbConnection>> openConnectionAsync,
            Action<IDbConnection> releaseConnection)
        {
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<SQLiteDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            
            // The wrapper gets the release action, which its DisposeConnection override calls.
            return new SQLiteDatabaseConnection(this, connection, _releaseConnection);
        }

        public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken)
                .ConfigureAwait(false);

            try
            {
                var transaction = connection.BeginTransaction();

                // Cancellation is checked only after the transaction has begun, so a cancelled
                // token still costs an open and a begin before the catch below releases the
                // connection.
                cancellationToken.ThrowIfCancellationRequested();

                return new SQLiteDatabaseTransaction(this, transaction, _releaseConnection);
            }
            catch
            {
                // A release failure is logged and swallowed, so the original exception is the one
                // rethrown rather than the release error.
                try
                {
                    _releaseConnection(connection);
                }
                catch (Exception ex)
                {
                    // Do nothing, just log the exception.
                    ApplicationLog.WriteError(ex);
                }

                throw;
            }
        }
    }
}
