/*
 * Wraps one settings data object, built fresh on each read of GlobalAppSettings.Settings.
 */
namespace Oblatix.ManicTime.Shared
{
    public class AppSettings
    {
        public AppSettings(AppSettingsData data)
        {
            Data = data;
        }

        public AppSettingsData Data { get; }
    }
}
