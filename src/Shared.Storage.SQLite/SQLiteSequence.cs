/*
 * Keeps named integer counters in a Sequence table and reserves blocks of values from them through
 * the caller's queryable.
 */
using System;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.SQLite
{
    public class SQLiteSequence : ISqlSequence
    {
        public SQLiteSequence()
        {
        }

        public int? GetCurrentValue(IDatabaseQueryable queryable, string name)
        {
            return queryable.ExecuteScalar(
                "select Value From Sequence where Name = @Name",
                DbQueryParameter.Create(@"Name", name)).AsNullableInt32();
        }

        /// <summary>
        /// Reserves incrementBy consecutive values and returns the first one. For example, with a
        /// stored Value of 10 and incrementBy 5, the update makes it 15 and the method returns 15 -
        /// 5 + 1 = 11, reserving 11 to 15. A missing name gets a new row with Value = incrementBy
        /// and returns 1.
        /// </summary>
        public virtual int GetNextValue(
            IDatabaseQueryable queryable, string name, int incrementBy)
        {
            try
            {
                var rows = queryable.ExecuteNonQuery(
                    "update Sequence set Value = Value + @IncrementBy where Name = @Name",
                    DbQueryParameter.Create("Name", name),
                    DbQueryParameter.Create("IncrementBy", incrementBy));

                if (rows == 0)
                {
                    queryable.ExecuteNonQuery(
                        "insert into Sequence(Name, Value) values(@Name, @Value)",
                        DbQueryParameter.Create("Name", name),
                        DbQueryParameter.Create("Value", incrementBy));

                    return 1;
                }

                var latestValue = queryable
                    .ExecuteScalar(
                        "select Value from Sequence where Name = @Name",
                        DbQueryParameter.Create("Name", name))
                    .AsInt32();

                return latestValue - incrementBy + 1;
            }
            catch (Exception ex)
            {
                // Any failure, whether in the update, the insert or the read, is rethrown with the
                // sequence name and increment attached.
                throw new InvalidOperationException(
                    $"Error updating sequence: {name}, {incrementBy}", ex);
            }
        }

        public bool Delete(IDatabaseQueryable queryable, string name)
        {
            // Returns true only when exactly one row was deleted, so a missing name gives false.
            return queryable.ExecuteNonQuery(
                "delete from Sequence where Name = @Name", DbQueryParameter.Create("Name", name)) == 1;
        }
    }
}
