/*
 * Defines the fixed set of change-log schemas, each at version 1.0 with no base type. Every schema
 * gets Activity, Group and Folder entity types keyed by a "key" field, and the tag schema also
 * adds GroupList. DeletionChangeIdAfter compares two change ids by Id2 alone.
 */
using System;
using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema ComputerUsage = Create("ManicTime/ComputerUsage");
        public static readonly ChangeLogSchema Application = Create("ManicTime/Applications");
        public static readonly ChangeLogSchema Document = Create("ManicTime/Documents");
        public static readonly ChangeLogSchema Tag = Create("ManicTime/Tags", new ChangeLogEntityType(EntityTypes.GroupList, "key"));

        /// <summary>
        /// Static fields initialize in textual order, so All must stay below the four schemas or it
        /// would hold nulls.
        /// </summary>
        public static readonly ChangeLogSchema[] All = { ComputerUsage, Application, Document, Tag };

        /// <summary>
        /// The comparison is strict, so equal Id2 values do not count as after.
        /// </summary>
        public static readonly Func<RandomSequence, RandomSequence, bool> DeletionChangeIdAfter =
            (changeId, afterChangeId) => changeId.Id2 > afterChangeId.Id2;

        private static ChangeLogSchema Create(string name, params ChangeLogEntityType[] entityTypes)
        {
            return new ChangeLogSchema(new ChangeLogSchemaType(null, name, new Version(1, 0)),
            [
                new ChangeLogEntityType(EntityTypes.Activity, "key"),
                new ChangeLogEntityType(EntityTypes.Group, "key"),
                new ChangeLogEntityType(EntityTypes.Folder, "key"),
                .. entityTypes
            ]);
        }
    }
}
