/*
 * Identifies a schema by name and version with an optional base type; ToString joins them, so name
 * X with Version(1, 0) prints "X 1.0".
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }

        public ChangeLogSchemaType BaseType { get; }

        public string Name { get; }

        public Version Version { get; }

        public override string ToString()
        {
            return $"{Name} {Version}";
        }
    }
}
