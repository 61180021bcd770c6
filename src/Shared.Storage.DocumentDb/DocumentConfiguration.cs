/*
 * Holds per-type delegates that read an id, key, index value, owner and timestamp from a document,
 * plus one that writes store metadata back into it. Each setter replaces one delegate and returns
 * the same instance, so calls can be chained. Every delegate except the id reader starts with a
 * default, so a type configured only with SetId stores no key, index or owner.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentConfiguration<T>
    {
        /// <summary>
        /// No default: this stays null until SetId is called, and DocumentDatabase.UpdateAsync
        /// invokes it.
        /// </summary>
        internal Func<T, object> GetId { get; private set; }
        internal Func<T, string> GetKey { get; private set; } = d => null;
        internal Func<T, string> GetIndex { get; private set; } = d => null;
        internal Func<T, string> GetOwner { get; private set; } = d => null;
        /// <summary>
        /// The default null means UpdateAsync sends no expected timestamp, so UpdateDocumentSql is
        /// asked for its timestamp=false variant.
        /// </summary>
        internal Func<T, long?> GetTimestamp { get; private set; } = d => null;
        /// <summary>
        /// The default returns the document unchanged, so the id and timestamp assigned on a write
        /// reach the returned document only if this is set.
        /// </summary>
        internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (d, dm) => d;

        public DocumentConfiguration<T> SetId(Func<T, object> getId)
        {
            GetId = getId;
            return this;
        }

        public DocumentConfiguration<T> SetKey(Func<T, string> getKey)
        {
            GetKey = getKey;
            return this;
        }

        public DocumentConfiguration<T> SetIndex(Func<T, string> getIndex)
        {
            GetIndex = getIndex;
            return this;
        }

        public DocumentConfiguration<T> SetOwner(Func<T, string> getOwner)
        {
            GetOwner = getOwner;
            return this;
        }

        public DocumentConfiguration<T> SetTimestamp(Func<T, long?> getTimestamp)
        {
            GetTimestamp = getTimestamp;
            return this;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }
    }
}
