/*
 * Holds the JSON serializer settings and media type shared by version 3 server requests, both
 * created once in the static constructor. The serializer leaves out null properties, writes
 * camel-case property names, parses dates as DateTimeOffset and sends entity values through
 * EntityValuesConverter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Shared.Storage.Databases.Timelines;

namespace ManicTime.Client.ServerCommunication {
    public class ServerHttpClientV3Settings {
        public static readonly JsonSerializerSettings SerializerSettings;
        public static readonly string ContentType;

        static ServerHttpClientV3Settings() {
            SerializerSettings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                DateParseHandling = DateParseHandling.DateTimeOffset,
                Converters = new List<JsonConverter>
                {
                    new EntityValuesConverter()
                }
            };

            ContentType = "application/vnd.manictime.v3+json";
        }
    }
}
