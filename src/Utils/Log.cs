/*
 * Sends messages to the plugin's BepInEx logger at the matching level. Debug messages are dropped
 * unless the config's debug-log switch is on, and every level is dropped while Plugin.mls is still
 * null.
 */
namespace TemporalStormWeather.Utils;

using BepInEx.Logging;

internal static class Log
{
    public static void Debug(string message)
    {
        // Reads the config entry on every call, so turning the switch on or off takes effect
        // without a restart.
        if (!ConfigManager.DebugLogsEnabled.Value)
        {
            return;
        }

        Write(LogLevel.Debug, message);
    }

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warning, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel logLevel, string message)
    {
        // Calls made before the logger is assigned do nothing instead of throwing.
        if (Plugin.mls == null)
        {
            return;
        }

        // 调用 BepInEx Logging API
        Plugin.mls.Log(logLevel, message); 
    }
}
