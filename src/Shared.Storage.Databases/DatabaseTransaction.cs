/*
 * Connection bound to one IDbTransaction. Every command it creates is enlisted in that
 * transaction, and Commit commits it. Disposing without a successful Commit rolls the transaction
 * back before disposing it.
 */
using System.Data;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public abstract class DatabaseTransaction : DatabaseConnection, IDatabaseTransaction
    {
        private readonly IDbTransaction _transaction;
        private bool _isCommitted;

        protected DatabaseTransaction(ISqlDatabase database, IDbTransaction transaction)
            : base(database, transaction.Connection)
        {
            _transaction = transaction;
        }

        public void Commit()
        {
            _transaction.Commit();
            // The flag is set only after Commit returns, so a failed commit still gets a rollback
            // attempt on dispose.
            _isCommitted = true;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isCommitted)
                {
                    _transaction.Rollback();
                }
            }
            finally
            {
                _transaction.Dispose();
            }
        }

        protected override IDbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = base.CreateCommand(sql, parameters);
            command.Transaction = _transaction;
            return command;
        }
    }
}
