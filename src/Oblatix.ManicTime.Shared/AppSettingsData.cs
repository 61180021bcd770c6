/*
 * Settings values; ServerTimelines is null when the settings file has no such key.
 */
using global::ManicTime.Client.Synchronization;

namespace Oblatix.ManicTime.Shared
{
    public class AppSettingsData
    {
        public SettingsServerTimeline[] ServerTimelines { get; set; }
    }
}
