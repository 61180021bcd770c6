/*
 * Declares an index scoped by change-log key: CreateIndex sets it up, Update applies changes read
 * under a schema, and GetEntityId looks up an entity id by type and key, returning a nullable int.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexDatabase
    {
        void CreateIndex(IDatabaseQueryable queryable, string changeLogKey);

        void Update(IDatabaseQueryable queryable, string changeLogKey, ChangeLogSchema schema, IEnumerable<Change> changes);

        int? GetEntityId(IDatabaseQueryable queryable, string changeLogKey, string entityType, string entityKey);
    }
}
