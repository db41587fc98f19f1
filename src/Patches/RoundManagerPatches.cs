/*
 * After scrap values reach a client, this shows a landing tip there. It does so only while a
 * temporal storm is active and the landing warning is enabled in config.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(RoundManager))]
internal static class RoundManagerPatches
{
    [HarmonyPatch(nameof(RoundManager.SyncScrapValuesClientRpc))]
    [HarmonyPostfix]
    private static void SyncScrapValuesClientRpcPostfix()
    {
        if (!TemporalStorm.active ||
            !ConfigManager.LandingHudWarningEnabled.Value)
        {
            return;
        }

        HUDManager.Instance.DisplayTip(
            "Temporal Storm",
            "Temporal Instability is rising", true, false, "LC_Tip1");
    }
}
