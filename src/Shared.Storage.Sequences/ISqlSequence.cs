/*
 * Reads, advances by a given step, or deletes a named integer sequence through a supplied
 * queryable; the current value is nullable.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    public interface ISqlSequence
    {
        int? GetCurrentValue(IDatabaseQueryable queryable, string name);

        int GetNextValue(IDatabaseQueryable queryable, string name, int incrementBy);

        bool Delete(IDatabaseQueryable queryable, string name);
    }
}
