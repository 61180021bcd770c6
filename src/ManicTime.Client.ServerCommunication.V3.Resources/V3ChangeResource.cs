/*
 * Wire form of a change-log Change. Create flattens a Change into a formatted change id and an
 * enum name, and CreateChange rebuilds it. The round trip does not carry the original time,
 * because CreateChange stamps the current UTC time instead.
 */
using System;
using Oblatix.ManicTime.Shared.Clock;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangeResource
    {
        public string ChangeId { get; set; }

        public string ChangeType { get; set; }

        public int EntityId { get; set; }

        public string EntityType { get; set; }

        public EntityValues OldValues { get; set; }

        public EntityValues NewValues { get; set; }

        public static V3ChangeResource Create(Change change)
        {
            return change == null ? null : new V3ChangeResource
            {
                ChangeId = change.ChangeId.Format(),
                ChangeType = change.ChangeType.ToString(),
                EntityId = change.EntityId,
                EntityType = change.EntityType,
                OldValues = change.OldValues,
                NewValues = change.NewValues,
            };
        }

        public Change CreateChange()
        {
            // ChangeId must parse as a RandomSequence, and ChangeType must exactly match an enum
            // member name, since this Enum.Parse overload is case-sensitive and throws on unknown
            // text.
            return new Change(
                ManicTime.Storage.RandomSequence.Parse(ChangeId),
                (ChangeType)Enum.Parse(typeof(ChangeType), ChangeType),
                EntityType,
                EntityId,
                OldValues,
                NewValues,
                DateTimeUtcNow.Invoke());
        }
    }
}
