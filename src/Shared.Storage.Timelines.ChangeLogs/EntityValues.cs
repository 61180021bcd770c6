/*
 * Wraps a JSON object of entity field values and reads typed values back out of it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class EntityValues
    {
        public EntityValues(JObject values)
        {
            Values = values;
        }

        public JObject Values { get; }

        /// <summary>
        /// Values that are null are skipped, so readers see them as missing; JObject throws on two
        /// entries with the same key.
        /// </summary>
        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            return new EntityValues(new JObject(values
                .Where(v => v.Value != null)
                .Select(v => new JProperty(v.Key, JToken.FromObject(v.Value)))));
        }

        public T GetValue<T>(string key)
        {
            // Throws KeyNotFoundException on a missing key; a present JSON null is still passed to
            // ToObject.
            return Values.TryGetValue(key, out var value) ? value.ToObject<T>() : throw new KeyNotFoundException(key);
        }

        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            // A missing key and a JSON null both return defaultValue.
            return Values.TryGetValue(key, out var value) && value.Type != JTokenType.Null ? value.ToObject<T>() : defaultValue;
        }

        public ActivityTimeInterval GetActivityTimeInterval()
        {
            // Returns null when the field is absent or holds a JSON null.
            return GetValueOrDefault<ActivityTimeInterval>(ActivityTimeInterval.FieldName);
        }
    }
}
