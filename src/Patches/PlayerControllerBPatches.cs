/*
 * Player-controller patches for helmet-light tint, skybox clip sync after spectating, resonator
 * hover tips and ship item state. Helmet tint keeps a static cache of the first colour seen for
 * each light number. It restores that colour whenever no active flashlight of the matching type
 * supplies a tint. The hover-tip postfix runs after the game has chosen a trigger, and may clear
 * that trigger or replace its tip text.
 */
using System.Collections.Generic;
using HarmonyLib;
using TemporalStormWeather.Items;
using UnityEngine;
using GameNetcodeStuff;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.Unlockables;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerControllerBPatches
{
    /// <summary>
    /// Keyed by helmet light index; the first colour stored for an index is kept and used for every
    /// later restore.
    /// </summary>
    internal static readonly Dictionary<int, Color> originalHelmetLightColours = new();

    [HarmonyPatch(nameof(PlayerControllerB.ChangeHelmetLight))]
    [HarmonyPostfix]
    private static void ChangeHelmetLightPostfix(PlayerControllerB __instance, int lightNumber)
    {
        TintHelmetLight(__instance, lightNumber);
    }

    /// <summary>
    /// Flashlight candidates are tried in order: the passed flashlight, then the held object, then
    /// the pocketed flashlight. Each is accepted only if its type ID matches and it is in use. For
    /// example, passing a flashlight of another type falls through to the held item.
    /// </summary>
    internal static void TintHelmetLight(PlayerControllerB player, int lightNumber, FlashlightItem flashlight = null)
    {
        var helmetLight = player.allHelmetLights[lightNumber];
        // The colour is cached before any tint is applied here, so the first time an index is seen
        // records the game's own colour.
        if (!originalHelmetLightColours.ContainsKey(lightNumber))
        {
            originalHelmetLightColours[lightNumber] = helmetLight.color;
        }

        var flashlightItem = flashlight;
        if (flashlightItem == null ||
            flashlightItem.flashlightTypeID != lightNumber ||
            !flashlightItem.isBeingUsed)
        {
            flashlightItem = player.currentlyHeldObjectServer as FlashlightItem;
        }

        if (flashlightItem == null ||
            flashlightItem.flashlightTypeID != lightNumber ||
            !flashlightItem.isBeingUsed)
        {
            flashlightItem = player.pocketedFlashlight as FlashlightItem;
        }

        // A tint is applied only when ItemEffect reports a colour for the chosen flashlight;
        // otherwise the cached original is restored.
        if (flashlightItem != null &&
            flashlightItem.flashlightTypeID == lightNumber &&
            flashlightItem.isBeingUsed &&
            ItemEffect.LightColorForFlashlight(flashlightItem, out var lightColor))
        {
            helmetLight.color = lightColor;
            return;
        }

        helmetLight.color = originalHelmetLightColours[lightNumber];
    }

    [HarmonyPatch(nameof(PlayerControllerB.SetSpectatedPlayerEffects))]
    [HarmonyPostfix]
    private static void SyncSkyboxAfterSpectate()
    {
        SkyboxManager.SetFarClipForLocalPlayer();
    }

    [HarmonyPatch(nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
    [HarmonyPostfix]
    private static void SetHoverTipAndCurrentInteractTriggerPostfix(PlayerControllerB __instance)
    {
        var hoveringOverTrigger = __instance.hoveringOverTrigger;
        if (hoveringOverTrigger == null)
        {
            return;
        }

        var resonatorSurface = hoveringOverTrigger.GetComponentInParent<ResonatorSurface>();
        if (resonatorSurface != null &&
            hoveringOverTrigger == resonatorSurface.triggerScript)
        {
            // A resonator trigger that is inactive, has no collider or has a disabled collider is
            // dropped. It moves into previousHoveringOverTrigger with an empty tip and a hidden
            // icon.
            if (!hoveringOverTrigger.gameObject.activeInHierarchy ||
                !hoveringOverTrigger.TryGetComponent<Collider>(out var collider) ||
                !collider.enabled)
            {
                __instance.cursorIcon.enabled = false;
                __instance.cursorTip.text = string.Empty;
                __instance.previousHoveringOverTrigger = hoveringOverTrigger;
                __instance.hoveringOverTrigger = null;
                return;
            }
        }

        // For a resonator surface that supplies a disabled tip, the trigger's disabled icon is
        // shown, or hidden when it has no sprite.
        if (resonatorSurface == null ||
            !resonatorSurface.TryGetDisabledHoverTip(__instance, hoveringOverTrigger, out var disabledHoverTip))
        {
            return;
        }

        __instance.cursorIcon.sprite = hoveringOverTrigger.disabledHoverIcon;
        __instance.cursorIcon.enabled = hoveringOverTrigger.disabledHoverIcon != null;
        __instance.cursorTip.text = disabledHoverTip;
    }

    [HarmonyPatch(nameof(PlayerControllerB.SetItemInElevator))]
    [HarmonyPostfix]
    private static void SyncShipItemEffect(GrabbableObject gObject)
    {
        // Once the game has set an item's elevator or ship state, its ItemEffect refreshes to
        // match.
        if (gObject != null && gObject.TryGetComponent<ItemEffect>(out var itemEffect))
        {
            itemEffect.RefreshShipState();
        }
    }
}
