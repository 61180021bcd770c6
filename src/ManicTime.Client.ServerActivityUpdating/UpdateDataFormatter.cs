/*
 * Converts a RandomSequence to and from JSON text. Null or empty input maps to null in both
 * directions. Format uses JsonSettings.Default, while Parse uses the Json.NET defaults.
 */
using Oblatix.ManicTime.Shared.Json;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerActivityUpdating
{
    public static class UpdateDataFormatter
    {
        public static RandomSequence Parse(string updateData)
        {
            return string.IsNullOrEmpty(updateData) ? null : JsonConvert.DeserializeObject<RandomSequence>(updateData);
        }

        public static string Format(RandomSequence changeId)
        {
            return changeId == null ? null : JsonConvert.SerializeObject(changeId, JsonSettings.Default);
        }
    }
}
