/*
 * Holds compile-time constants for the plugin's identifier, display name and version string.
 */
namespace TemporalStormWeather
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "TemporalStormWeather";
        public const string PLUGIN_NAME = "TemporalStormWeather";
        public const string PLUGIN_VERSION = "0.1.9";
    }
}
