/*
 * Loads the plug-in in the test host and checks that it registers with the BepInEx chainloader. It
 * checks that every config entry ConfigManager exposes is written to its file with its default
 * value, and that a value edited in the file is read back on rebinding. It checks that a missing
 * asset bundle leaves the asset fields null without throwing. A second test shows the
 * meteor-shower patch leaving the shower time alone while timeRushActive is set. The assembly
 * attribute runs tests one at a time, because they share static config, static asset fields and
 * game singletons.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using TemporalStormWeather;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TemporalStormWeather.Tests;

// Job 1: plug-in load and host configuration.
public class PluginLoadTests
{
    /// <summary>
    /// Finds every static property of ConfigManager, public or not, whose type derives from
    /// ConfigEntryBase. Each one is read with a null target because the properties are static.
    /// </summary>
    static ConfigEntryBase[] BoundEntries() => typeof(ConfigManager)
        .GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(p => typeof(ConfigEntryBase).IsAssignableFrom(p.PropertyType))
        .Select(p => (ConfigEntryBase)p.GetValue(null)).ToArray();

    /// <summary>
    /// Walks the trimmed lines of the config file and tracks the current [Section] header. In the
    /// matching section it returns the trimmed text after "Key =", and it returns null when the key
    /// is not found. For example, key Volume on the line "Volume = 0.5" yields "0.5".
    /// </summary>
    static string FileValue(ConfigFile file, ConfigDefinition def)
    {
        string section = null;
        foreach (var line in File.ReadAllLines(file.ConfigFilePath).Select(l => l.Trim()))
        {
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (section == def.Section && line.StartsWith(def.Key + " =")) return line.Substring(def.Key.Length + 2).Trim();
        }
        return null;
    }

    [Fact]
    public void LoadedPluginWritesEveryConfigEntryWithItsDefaultAndReadsEditsBack()
    {
        var plugin = GameHost.LoadPlugin();
        Assert.NotNull(plugin.GetComponent<Plugin>());
        Assert.Same(plugin.Info, BepInEx.Bootstrap.Chainloader.PluginInfos[MyPluginInfo.PLUGIN_GUID]);

        var entries = BoundEntries();
        // Requiring at least 50 entries keeps the loop below from passing with nothing to check if
        // the reflection found no entries.
        Assert.True(entries.Length >= 50);
        foreach (var entry in entries)
            Assert.Equal(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType), FileValue(entry.ConfigFile, entry.Definition));

        // A value edited in the file is what ConfigManager reads after the next load.
        var maxVolume = ConfigManager.MaxBackgroundAudioVolume;
        var file = maxVolume.ConfigFile.ConfigFilePath;
        var text = File.ReadAllText(file);
        // This is the entry's line exactly as it is currently serialized, so Replace swaps only
        // that value.
        string line = $"{maxVolume.Definition.Key} = {maxVolume.GetSerializedValue()}";
        try
        {
            File.WriteAllText(file, text.Replace(line, $"{maxVolume.Definition.Key} = 0.25"));
            // Moving the write time ahead marks the file as newer than the version already loaded.
            File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddSeconds(5));
            ConfigManager.BindConfigs();
            Assert.Equal(0.25f, ConfigManager.MaxBackgroundAudioVolume.Value);
        }
        finally
        {
            // The default value is put back even if the assert fails, because later tests share
            // this config entry.
            ConfigManager.MaxBackgroundAudioVolume.Value = (float)maxVolume.DefaultValue;
        }

        // Without the bundle beside the plug-in, the assets load as missing and are logged, with no exception.
        var assetFields = typeof(TemporalStormAssets).GetFields(BindingFlags.Static | BindingFlags.NonPublic);
        var loaded = assetFields.Select(f => f.GetValue(null)).ToArray();
        // Taking the bundle out of the host's file table makes the load find no bundle beside the
        // plug-in. The bundle and the old field values are restored in the finally block.
        AssetBundle.Files.Remove(Keys.AssetBundleName, out var bundle);
        try
        {
            // The fields are nulled first, so a null value afterwards can only come from Load.
            foreach (var f in assetFields) f.SetValue(null, null);
            TemporalStormAssets.Load();
            Assert.Null(TemporalStormAssets.AirborneRustParticles);
        }
        finally
        {
            AssetBundle.Files[Keys.AssetBundleName] = bundle;
            for (int i = 0; i < assetFields.Length; i++) assetFields[i].SetValue(null, loaded[i]);
        }
    }

    [Fact]
    public void PatchedGameMethodRunsTheProjectsPatch()
    {
        GameHost.LoadPlugin();
        var time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        TimeOfDay.Instance = time;
        var showers = new GameObject("MeteorShowers").AddComponent<MeteorShowers>();
        try
        {
            time.meteorShowerAtTime = -1f;
            ThunderlordRoarHelpers.timeRushActive = true;
            showers.SetStartMeteorShower();
            // With time rush active, the patched method leaves the -1 set above unchanged. Once
            // time rush is cleared, the next call schedules a shower time.
            Assert.Equal(-1f, time.meteorShowerAtTime);

            ThunderlordRoarHelpers.timeRushActive = false;
            showers.SetStartMeteorShower();
            Assert.NotEqual(-1f, time.meteorShowerAtTime);
        }
        finally
        {
            Object.DestroyImmediate(time.gameObject);
            Object.DestroyImmediate(showers.gameObject);
            TimeOfDay.Instance = null;
        }
    }
}
