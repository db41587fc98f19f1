/*
 * Returning false from this prefix makes Harmony skip the original, so no meteor shower can start
 * while a time rush is active.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(MeteorShowers))]
internal static class MeteorShowersPatches
{
    [HarmonyPatch(nameof(MeteorShowers.SetStartMeteorShower))]
    [HarmonyPrefix]
    private static bool SetStartMeteorShowerStart()
    {
        return !ThunderlordRoarHelpers.timeRushActive;
    }
}
