/*
 * Pairs a schema type with its entity types, indexed by name. ToDictionary throws on two entity
 * types with the same name, so names must be unique, and a null array throws as well.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchema(ChangeLogSchemaType type, params ChangeLogEntityType[] entityTypes)
        {
            Type = type;
            EntityTypes = entityTypes.ToDictionary(e => e.Name);
        }

        public ChangeLogSchemaType Type { get; }

        public IReadOnlyDictionary<string, ChangeLogEntityType> EntityTypes { get; }
    }
}
