/*
 * After each AutoParentToShip object wakes, it is registered with AudioHelpers.pitchState as a
 * ship unlockable, whether or not a storm is active.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(AutoParentToShip))]
internal static class AutoParentToShipPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void AwakePostfix(AutoParentToShip __instance)
    {
        AudioHelpers.pitchState.RegisterShipUnlockable(__instance);
    }
}
