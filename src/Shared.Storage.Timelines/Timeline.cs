/*
 * Serializable timeline record with a public change log and an optional private one; when the
 * private log is present, it takes precedence for the last change id and entity id.
 */
using System.Linq;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class Timeline
    {
        public string TimelineKey { get; set; }

        public string Name { get; set; }

        public string SchemaName { get; set; }

        /// <summary>
        /// Single throws unless exactly one registered schema type has this name.
        /// </summary>
        [JsonIgnore]
        public ChangeLogSchema Schema => ChangeLogSchemas.All.Single(s => s.Type.Name == SchemaName);

        public ChangeLog PublicChangeLog { get; set; }

        public ChangeLog PrivateChangeLog { get; set; }

        [JsonIgnore]
        public RandomSequence LastChangeId => GetLastChangeId();

        [JsonIgnore]
        public int LastEntityId => PrivateChangeLog?.EntityId ?? PublicChangeLog.EntityId;

        /// <summary>
        /// Falls back to the public log when there is no private log or it has nothing committed
        /// yet; returns null when neither log has committed anything.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            return PrivateChangeLog?.CommitedRange?.To ?? PublicChangeLog.CommitedRange?.To;
        }

        public string GetDisplayName()
        {
            return Name;
        }
    }
}
