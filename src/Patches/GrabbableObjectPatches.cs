/*
 * Each new item has its audio sources tracked. During a storm, or when TemporalInstabilityManager
 * forces an item mode, it also gets an ItemEffect one frame later. Scrap-value changes and arrival
 * on the ship are forwarded to any attached ItemEffect.
 */
using HarmonyLib;
using HatLib.Tools;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(GrabbableObject))]
internal static class GrabbableObjectPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void StartPostfix(GrabbableObject __instance)
    {
        AudioHelpers.pitchState.TrackItemAudioSources(__instance);
        var forcedItemMode = TemporalInstabilityManager.ForcedItemMode;
        if (!TemporalStorm.active && forcedItemMode == TemporalStormItemMode.None) return;

        // The ship-room check happens on the deferred frame, so an item that is in the ship room
        // by then gets no effect.
        CoroutineTools.NextFrame(__instance, () =>
        {
            if (__instance.isInShipRoom || !ItemEffect.Attach(__instance, out var itemEffect, forcedItemMode != TemporalStormItemMode.None)) return;
            Log.Debug($"Attached a temporal effect to {__instance.itemProperties.itemName}");
            // When a mode is forced, Attach is called with its flag set, and the forced mode is
            // then applied to the new effect.
            if (forcedItemMode != TemporalStormItemMode.None) itemEffect.SetMode(forcedItemMode, true);
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(GrabbableObject.SetScrapValue))]
    private static void SetScrapValuePostfix(GrabbableObject __instance, int setValueTo)
    {
        if (__instance.TryGetComponent<ItemEffect>(out var itemEffect)) itemEffect.SyncScrapValue(setValueTo);
    }

    [HarmonyPostfix]
    [HarmonyPatch("OnBroughtToShip")]
    private static void OnBroughtToShipPostfix(GrabbableObject __instance)
    {
        if (__instance.TryGetComponent<ItemEffect>(out var itemEffect)) itemEffect.RefreshShipState();
    }
}
