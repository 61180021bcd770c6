/*
 * Shared serializer settings that leave null-valued properties out of the JSON output.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
