/*
 * Adds a read-only dictionary type and a helper that copies pairs into a new dictionary and wraps
 * it, so later changes to the source are not seen.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }

    public static class ReadOnlyDictionaryExtensions
    {
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            // Duplicate keys make ToDictionary throw an ArgumentException.
            return new ReadOnlyDictionary<TKey, TValue>(pairs.ToDictionary(p => p.Key, p => p.Value));
        }
    }
}
