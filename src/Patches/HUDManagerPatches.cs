/*
 * Harmony hooks on the HUD that corrupt chat text and swap item names for those supplied by an
 * item's ItemEffect. The chat prefix rewrites the message by reference before the original sends
 * it. The control-tip postfix edits tip lines the game has already built. The scrap-found prefix
 * and postfix pass a small state object through Harmony's __state, so that after the original
 * fills a scrap box, its header can be replaced with the effect's collected name.
 */
using HarmonyLib;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(HUDManager))]
internal static class HUDManagerPatches
{
    [HarmonyPatch(nameof(HUDManager.AddTextToChatOnServer))]
    [HarmonyPrefix]
    private static void AddTextToChatOnServerPrefix(ref string chatMessage, int playerId)
    {
        // Messages with a player id of -1 pass unchanged; every other message goes through
        // CorruptMessage.
        if (playerId == -1)
        {
            return;
        }

        ChatGlitchHelpers.CorruptMessage(ref chatMessage);
    }

    [HarmonyPatch(nameof(HUDManager.ChangeControlTipMultiple))]
    [HarmonyPostfix]
    private static void ChangeControlTipMultiplePostfix(bool holdingItem, Item itemProperties, HUDManager __instance)
    {
        if (!holdingItem)
        {
            return;
        }

        var localPlayerController = GameNetworkManager.Instance.localPlayerController;
        if (localPlayerController == null)
        {
            return;
        }

        var heldObject = localPlayerController.currentlyHeldObjectServer;
        // The item in the current slot takes priority over currentlyHeldObjectServer when the slot
        // index is in range and the slot is not empty; otherwise the held object is used.
        if (localPlayerController.ItemSlots != null &&
            localPlayerController.currentItemSlot >= 0 &&
            localPlayerController.currentItemSlot < localPlayerController.ItemSlots.Length)
        {
            var slotObject = localPlayerController.ItemSlots[localPlayerController.currentItemSlot];
            if (slotObject != null)
            {
                heldObject = slotObject;
            }
        }

        // Lines are rewritten only when the held item matches the Item the tips were built for, so
        // tips for any other item are left alone.
        if (heldObject == null ||
            heldObject.itemProperties != itemProperties ||
            !heldObject.TryGetComponent<ItemEffect>(out var itemEffect))
        {
            return;
        }

        var targetName = itemEffect.HeldName;
        var rusticHeldName = itemEffect.RusticHeldName;
        var temporalHeldName = itemEffect.TemporalHeldName;
        // Each line gets at most one replacement, checked in order: rustic name, temporal name,
        // then plain item name. A variant name equal to the item name is skipped, so the last
        // branch handles it instead.
        for (var index = 0; index < __instance.controlTipLines.Length; index++)
        {
            var line = __instance.controlTipLines[index];
            if (line == null || string.IsNullOrEmpty(line.text))
            {
                continue;
            }

            if (rusticHeldName != itemProperties.itemName && line.text.Contains(rusticHeldName))
            {
                line.text = line.text.Replace(rusticHeldName, targetName);
            }
            else if (temporalHeldName != itemProperties.itemName && line.text.Contains(temporalHeldName))
            {
                line.text = line.text.Replace(temporalHeldName, targetName);
            }
            else if (line.text.Contains(itemProperties.itemName))
            {
                line.text = line.text.Replace(itemProperties.itemName, targetName);
            }
        }
    }

    [HarmonyPatch(nameof(HUDManager.DisplayNewScrapFound))]
    [HarmonyPrefix]
    private static void DisplayNewScrapFoundPrefix(
        HUDManager __instance,
        int ___nextBoxIndex,
        out ScrapDisplayState? __state)
    {
        __state = null;

        if (__instance.itemsToBeDisplayed.Count == 0)
        {
            return;
        }

        // The first queued item is taken as the one the original is about to show, and
        // nextBoxIndex is read before the original can advance it.
        var item = __instance.itemsToBeDisplayed[0];
        if (item == null || !item.TryGetComponent<ItemEffect>(out var itemEffect))
        {
            return;
        }

        __state = new ScrapDisplayState
        {
            CollectedHudName = itemEffect.CollectedName,
            BoxIndex = ___nextBoxIndex
        };
    }

    [HarmonyPatch(nameof(HUDManager.DisplayNewScrapFound))]
    [HarmonyPostfix]
    private static void DisplayNewScrapFoundPostfix(HUDManager __instance, ScrapDisplayState? __state)
    {
        // A null state means the prefix found no ItemEffect; the index is bounds-checked against
        // the box array before use.
        if (__state == null ||
            __state.BoxIndex < 0 ||
            __state.BoxIndex >= __instance.ScrapItemBoxes.Length)
        {
            return;
        }

        var box = __instance.ScrapItemBoxes[__state.BoxIndex];
        // Runs after the original, so the game's own header text is overwritten.
        box.headerText.text = __state.CollectedHudName;
    }

    /// <summary>
    /// Carries the collected name and the box index from the prefix to the postfix of the same
    /// call.
    /// </summary>
    private class ScrapDisplayState
    {
        public string CollectedHudName = default!;
        public int BoxIndex;
    }
}
