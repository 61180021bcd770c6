/*
 * Writes EntityValues as its inner JSON object, with no wrapper, and reads it back from that form.
 * A JSON null reads back as a null EntityValues instead of an empty one.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
    public class EntityValuesConverter : JsonConverter<EntityValues>
    {
        public override void WriteJson(JsonWriter writer, EntityValues value, JsonSerializer serializer)
        {
            value.Values.WriteTo(writer);
        }

        public override EntityValues ReadJson(JsonReader reader, Type objectType, EntityValues existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : new EntityValues(JObject.Load(reader));
        }
    }
}
