// The host's part, which BepInEx and the game play for the real plug-in: loading the plug-in, then the game's
// own round (host start, ship scene, a moon, landing, the day, leaving), on the stand-ins.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TemporalStormWeather;
using UnityEngine;

namespace Example
{
    public static class GameHost
    {
        public static Plugin Plugin { get; private set; }

        /// <summary>BepInEx's part: the config folder, the bundle files beside the plug-in, the plug-in list (with any
        /// optional mods named) and the plug-in's GameObject, whose Awake runs as the component is added.</summary>
        public static Plugin LoadPlugin(params string[] otherPluginGuids)
        {
            if (Plugin != null) return Plugin;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "TemporalStormWeather-" + Environment.ProcessId, "BepInEx");
            Bundles.Assets.Install();
            foreach (var guid in otherPluginGuids)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            var manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<Plugin>();
            Chainloader.PluginInfos[MyPluginInfo.PLUGIN_GUID] = Plugin.Info;
            return Plugin;
        }
    }
}
