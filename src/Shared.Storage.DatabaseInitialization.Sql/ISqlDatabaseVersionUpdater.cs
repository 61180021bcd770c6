/*
 * One schema step. Update applies it inside the given transaction, and its Version is the one
 * stored when it is the last step run.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }

        void Update(IDatabaseQueryable queryable);
    }
}
