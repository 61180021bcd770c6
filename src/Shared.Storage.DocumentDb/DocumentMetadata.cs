/*
 * Carries the fields stored beside a document's JSON: id, key, index value, owner, timestamp and
 * UTC update time.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentMetadata
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string IndexValue { get; set; }

        public string Owner { get; set; }

        public long Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }
    }
}
