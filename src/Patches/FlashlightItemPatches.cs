/*
 * After a held flashlight is switched, the holder's helmet light is retinted for this flashlight's
 * type ID.
 */
using HarmonyLib;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(FlashlightItem))]
internal static class FlashlightItemPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(FlashlightItem.SwitchFlashlight))]
    private static void SwitchFlashlightPostfix(FlashlightItem __instance)
    {
        if (__instance.playerHeldBy != null)
            PlayerControllerBPatches.TintHelmetLight(__instance.playerHeldBy, __instance.flashlightTypeID, __instance);
    }
}
