/*
 * Base for provider connections. It turns SQL text plus named parameters into commands on one
 * IDbConnection, runs them as scalar, non-query or reader calls, batches multi-row inserts and
 * disposes only once. Subclasses decide how the connection is released and may change batch sizes,
 * command creation and extra cleanup. DatabaseTransaction uses the CreateCommand hook to enlist
 * every command in its transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public abstract class DatabaseConnection : IDatabaseConnection
    {
        private readonly IDbConnection _connection;
        /// <summary>
        /// Guards Dispose so that cleanup and the connection release happen at most once.
        /// </summary>
        private bool _isDisposed;

        protected DatabaseConnection(ISqlDatabase database, IDbConnection connection)
        {
            _connection = connection;
        }

        protected virtual int MaxInsertBatchSize => 100;

        protected virtual int QueryBatchSize => 100;

        public object ExecuteScalar(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows are read to the end and collected before the reader and command are disposed, so
        /// the read delegate must copy what it needs out of the record.
        /// </summary>
        public T[] Query<T>(string sql, Func<IDataRecord, T> read, params DbQueryParameter[] parameters)
        {
            var result = new List<T>();
            using (var command = CreateCommand(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(read(reader));
                }
            }
            return result.ToArray();
        }

        public void Insert(DbTable table, IEnumerable<object[]> rows)
        {
            var columns = string.Join(", ", table.Columns.Select(c => c.Name));
            // Rows go out in chunks of MaxInsertBatchSize, one multi-row insert statement per
            // chunk; with no rows, nothing runs.
            foreach (var batch in rows.Chunk(MaxInsertBatchSize))
            {
                // Placeholders are named by row and column within the chunk; for example, two rows
                // of two columns give (@p0_0, @p0_1), (@p1_0, @p1_1), matching the parameter names
                // below.
                var values = batch.Select((row, r) => "(" + string.Join(", ", row.Select((v, c) => $"@p{r}_{c}")) + ")");
                var parameters = batch.SelectMany((row, r) => row.Select((v, c) => DbQueryParameter.Create($"p{r}_{c}", v)));
                // Columns come from the table definition, so every row array must list its values
                // in that order and with that count.
                ExecuteNonQuery($"insert into {table.Name}({columns}) values {string.Join(", ", values)}", parameters.ToArray());
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            try
            {
                // Subclass cleanup runs first, and the finally block still releases the connection
                // if that cleanup throws.
                Dispose(true);
            }
            finally
            {
                DisposeConnection(_connection);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual IDbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                var dbParameter = command.CreateParameter();
                // The @ prefix is added here, so callers name parameters without it.
                dbParameter.ParameterName = "@" + parameter.Name;
                // A null value becomes DBNull, which ADO.NET uses for SQL NULL.
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }

        protected abstract void DisposeConnection(IDbConnection connection);
    }
}
