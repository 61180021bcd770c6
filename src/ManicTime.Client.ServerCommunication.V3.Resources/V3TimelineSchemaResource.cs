/*
 * Mirrors a ChangeLogSchemaType chain on the wire. Create recurses through BaseType and stops when
 * the base is null, and CreateSchemaType rebuilds the chain from the innermost base outward.
 * Version travels as text, so it must be valid input for System.Version.Parse or the conversion
 * throws.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelineSchemaResource
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public V3TimelineSchemaResource BaseSchema { get; set; }

        public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
        {
            return schemaType == null ? null : new V3TimelineSchemaResource
            {
                Name = schemaType.Name,
                Version = schemaType.Version.ToString(),
                BaseSchema = Create(schemaType.BaseType)
            };
        }

        public ChangeLogSchemaType CreateSchemaType()
        {
            return new ChangeLogSchemaType(
                BaseSchema?.CreateSchemaType(),
                Name,
                System.Version.Parse(Version));
        }
    }
}
