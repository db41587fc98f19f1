/*
 * Adds apparatus instability on the server when a docked apparatus is taken. The prefix records
 * isLungDocked before EquipItem runs, and the postfix acts only if the apparatus was docked before
 * the call and is undocked after it.
 */
using HarmonyLib;
using TemporalStormWeather.API;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(LungProp))]
internal static class LungPropPatches
{
    [HarmonyPatch(nameof(LungProp.EquipItem))]
    [HarmonyPrefix]
    private static void EquipItemPrefix(LungProp __instance, out bool __state)
    {
        __state = __instance.isLungDocked;
    }

    [HarmonyPatch(nameof(LungProp.EquipItem))]
    [HarmonyPostfix]
    private static void EquipItemPostfix(LungProp __instance, bool __state)
    {
        if (!__state || __instance.isLungDocked || !__instance.IsServer)
        {
            return;
        }

        TemporalInstabilityAPI.AddApparatusInstability();
    }
}
