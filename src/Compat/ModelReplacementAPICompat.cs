/*
 * Harmony hooks on ModelReplacementAPI's BodyReplacementBase tell EntityGlitchState when a
 * player's replacement model is added or removed. Awake is hooked as a postfix, so the fields are
 * read after it has run. OnDestroy is hooked as a prefix, so they are read before teardown
 * proceeds.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace TemporalStormWeather.Compat
{
    [HarmonyPatch(typeof(BodyReplacementBase))]
    internal static class ModelReplacementAPICompat
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(BodyReplacementBase __instance)
        {
            PlayerControllerB player = __instance.controller;
            GameObject replacementModel = __instance.replacementModel;
            // If either field is null, the notification is skipped. Added and removed calls are
            // therefore only ever made with a player and model pair.
            if (player == null || replacementModel == null)
            {
                return;
            }

            TemporalStormWeather.TemporalStormManagers.Runtime.EntityGlitchState.PlayerModelReplacementAdded(player, replacementModel);
        }

        [HarmonyPatch("OnDestroy")]
        [HarmonyPrefix]
        private static void OnDestroyPrefix(BodyReplacementBase __instance)
        {
            PlayerControllerB player = __instance.controller;
            GameObject replacementModel = __instance.replacementModel;
            if (player == null || replacementModel == null)
            {
                return;
            }

            TemporalStormWeather.TemporalStormManagers.Runtime.EntityGlitchState.PlayerModelReplacementRemoved(player, replacementModel);
        }
    }
}
