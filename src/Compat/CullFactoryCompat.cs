/*
 * Harmony postfixes on CullFactory's TeleportExtender pass the local player's camera far clip
 * distance to SkyboxManager.CheckFarClip. This happens whenever CullFactory sets or updates that
 * distance. Three accessors expose CullFactory's configured cull settings.
 */
using CullFactory.Extenders;
using GameNetcodeStuff;
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;

namespace TemporalStormWeather.Compat
{
    [HarmonyPatch(typeof(TeleportExtender))]
    internal static class CullFactoryCompat
    {
        internal static bool CullDistanceEnabled()
        {
            return CullFactory.Config.CullDistanceEnabled.Value;
        }

        internal static float InteriorFarClipPlane()
        {
            return CullFactory.Config.CullDistance.Value;
        }

        internal static float SurfaceFarClipPlane()
        {
            return CullFactory.Config.SurfaceCullDistance.Value;
        }

        [HarmonyPatch("SetInitialFarClipPlane")]
        [HarmonyPostfix]
        private static void SetInitialFarClipPlanePostfix()
        {
            // As a postfix, this reads farClipPlane after CullFactory has written it, so
            // SkyboxManager sees the final value.
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer == null || localPlayer.gameplayCamera == null)
            {
                return;
            }

            SkyboxManager.CheckFarClip(localPlayer.gameplayCamera.farClipPlane);
        }

        [HarmonyPatch("UpdateFarPlane")]
        [HarmonyPostfix]
        private static void UpdateFarPlanePostfix(PlayerControllerB player)
        {
            // UpdateFarPlane can run for any player, but only the local camera matters to the
            // skybox. Other players are ignored, and so is a local player without a camera.
            if (player != GameNetworkManager.Instance.localPlayerController || player.gameplayCamera == null)
            {
                return;
            }

            SkyboxManager.CheckFarClip(player.gameplayCamera.farClipPlane);
        }
    }
}
