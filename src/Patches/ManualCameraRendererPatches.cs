/*
 * After the game checks whether a monitor camera may render, this postfix turns on that camera's
 * lost-signal overlay whenever ThunderlordRoarHelpers reports a lost signal for it. The original
 * result is returned unchanged.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch]
internal static class ManualCameraRendererPatches
{
    [HarmonyPatch(typeof(ManualCameraRenderer), "MeetsCameraEnabledConditions")]
    [HarmonyPostfix]
    private static void MeetsCameraEnabledConditionsPostfix(ManualCameraRenderer __instance)
    {
        if (!ThunderlordRoarHelpers.LostSignalActive(__instance))
        {
            return;
        }

        if (__instance.LostSignalUI != null)
        {
            __instance.LostSignalUI.SetActive(true);
        }
    }
}
