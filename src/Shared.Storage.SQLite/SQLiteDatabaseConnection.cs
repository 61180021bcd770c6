/*
 * Connection wrapper whose DisposeConnection override passes the connection to the release action
 * from SQLiteDatabase rather than closing it here.
 */
using System;
using System.Data;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseConnection : DatabaseConnection
    {
        private readonly Action<IDbConnection> _releaseConnection;

        public SQLiteDatabaseConnection(
            SQLiteDatabase database, 
            IDbConnection connection, 
            Action<IDbConnection> releaseConnection) 
            : base(database, connection)
        {
            _releaseConnection = releaseConnection;
        }

        protected override void DisposeConnection(IDbConnection connection)
        {
            _releaseConnection(connection);
        }
    }
}
