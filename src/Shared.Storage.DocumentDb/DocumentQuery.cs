/*
 * Describes a document filter by lists of ids, keys, index values and owners, plus an optional
 * timestamp. All returns a new empty query on each read.
 */
using System.Collections.Generic;

namespace Shared.Storage.DocumentDb
{
    public class DocumentQuery
    {
        public static DocumentQuery All => new DocumentQuery();

        public IEnumerable<string> Ids { get; set; }

        public IEnumerable<string> Keys { get; set; }

        public IEnumerable<string> Indexes { get; set; }

        public IEnumerable<string> Owners { get; set; }

        public long? Timestamp { get; set; }

        public DocumentQuery WithIds(params string[] ids)
        {
            // Returns a new query with Ids replaced; the other lists are the same references, not
            // copies.
            return new DocumentQuery { Ids = ids, Keys = Keys, Indexes = Indexes, Owners = Owners, Timestamp = Timestamp };
        }
    }
}
