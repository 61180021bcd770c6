/*
 * Immutable record of one database version entry: the version reached and a numeric timestamp
 * stored with it.
 */
using System;

namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseVersionRow
    {
        public DatabaseVersionRow(Version version, long timestamp)
        {
            Version = version;
            Timestamp = timestamp;
        }

        public Version Version { get; }

        public long Timestamp { get; }
    }
}
