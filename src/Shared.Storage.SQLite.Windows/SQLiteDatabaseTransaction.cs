/*
 * Transaction wrapper for SQLite that sets the insert and query batch sizes used by its base
 * class. It passes its connection to the release delegate from SQLiteDatabase instead of disposing
 * it itself.
 */
using System;
using System.Data;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
    public class SQLiteDatabaseTransaction : DatabaseTransaction
    {
        private readonly Action<IDbConnection> _releaseConnection;

        public SQLiteDatabaseTransaction(
            SQLiteDatabase database,
            IDbTransaction transaction,
            Action<IDbConnection> releaseConnection) 
            : base(database, transaction)
        {
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// SQLITE can only update up to 999 paramters in prepared statements.
        /// </summary>
        protected override int MaxInsertBatchSize => 5; 

        protected override int QueryBatchSize => 1;

        protected override void DisposeConnection(IDbConnection connection)
        {
            // The delegate is the same release action SQLiteDatabase gives to its connection
            // wrappers.
            _releaseConnection(connection);
        }
    }
}
