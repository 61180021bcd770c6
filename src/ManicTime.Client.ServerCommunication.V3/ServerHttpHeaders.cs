/*
 * Builds HTTP headers that describe the client's environment. Enumerate reads the current system
 * info and the reader's device info when it is called. A lazy Select then turns each entry into a
 * header named ManicTime-Env- plus the entry key in Pascal case, and passes the value through
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.Diagnostics;
using ExecutionEnvironment = Oblatix.ManicTime.Shared.SystemInformation.SystemInfo;

namespace ManicTime.Client.ServerCommunication.V3 {
    public class ServerHttpHeaders {
        private readonly IDeviceInfoReader _deviceInfoReader;

        public ServerHttpHeaders(IDeviceInfoReader deviceInfoReader) {
            _deviceInfoReader = deviceInfoReader;
        }

        public IEnumerable<KeyValuePair<string, string>> Enumerate() {
            return SystemEnvironment.CreateCurrent(ExecutionEnvironment.Current, _deviceInfoReader.GetDeviceInfo())
                .Select(kv => SystemHeader(kv.Key, kv.Value));
        }

        private static KeyValuePair<string, string> SystemHeader(string name, string value) {
            return new KeyValuePair<string, string>($"ManicTime-Env-{name.ToPascalCase()}", value);
        }
    }
}
