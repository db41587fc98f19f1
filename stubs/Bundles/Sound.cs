// Stand-in for the weather effect object's pitch blacklist as the mod's bundle holds it: the storm's own sources
// (landing stinger, the four instability loops, the warning sources) never take the temporal audio glitch.
using System.Linq;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;

namespace Bundles
{
    public static class Sound
    {
        static readonly string[] StormSources =
        {
            "LandingStinger", "LowInstabilityLoop", "MediumInstabilityLoop", "HighInstabilityLoop", "ExtremeInstabilityLoop",
            "WarningSource", "BellSource", "BassSourceA", "BassSourceB",
        };

        internal static TemporalStorm.PitchBlacklist PitchBlacklist(GameObject root) => new TemporalStorm.PitchBlacklist
        {
            Sources = root.GetComponentsInChildren<AudioSource>(true).Where(s => StormSources.Contains(s.name)).ToArray(),
        };
    }
}
