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
        // Caches each flashlight type's bulb colour at startup so tinting can restore it later;
        // FindObjectsOfTypeAll includes prefabs and inactive objects.
        PlayerControllerBPatches.originalHelmetLightColours.Clear();
        foreach (var light in Resources.FindObjectsOfTypeAll<FlashlightItem>())
            if (light.flashlightBulb != null)
                PlayerControllerBPatches.originalHelmetLightColours[light.flashlightTypeID] = light.flashlightBulb.color;
    }
}
