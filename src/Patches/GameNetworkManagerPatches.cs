/*
 * At network-manager start, rebuilds the table of original helmet-light colours keyed by
 * flashlight type ID from every loaded FlashlightItem that has a bulb; when several share an ID,
 * the last one found wins.
 */
using HarmonyLib;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(GameNetworkManager))]
internal static class GameNetworkManagerPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void StartPostfix()
    {
        PlayerControllerBPatches.originalHelmetLightColours.Clear();
        foreach (var flashlight in Resources.FindObjectsOfTypeAll<FlashlightItem>())
            if (flashlight.flashlightBulb != null)
                PlayerControllerBPatches.originalHelmetLightColours[flashlight.flashlightTypeID] = flashlight.flashlightBulb.color;
    }
}
