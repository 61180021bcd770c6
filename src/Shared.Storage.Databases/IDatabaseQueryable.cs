/*
 * Common query surface for connections and transactions: scalar calls, non-queries that return the
 * affected row count, reader queries collected into arrays, and batched multi-row inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.Databases
{
    public interface IDatabaseQueryable
    {
        object ExecuteScalar(string sql, params DbQueryParameter[] parameters);

        int ExecuteNonQuery(string sql, params DbQueryParameter[] parameters);

        T[] Query<T>(string sql, Func<IDataRecord, T> read, params DbQueryParameter[] parameters);

        void Insert(DbTable table, IEnumerable<object[]> rows);
    }
}
