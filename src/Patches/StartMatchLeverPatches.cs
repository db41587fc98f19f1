/*
 * Opens spatial tears on the server when the ship is sent away during a temporal storm, if the
 * tears have already been revealed. The prefix evaluates the round state before EndGameServerRpc
 * changes it. The postfix acts only if that state showed the call would start a departure.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(StartOfRound))]
internal static class StartMatchLeverPatches
{
    [HarmonyPatch(nameof(StartOfRound.EndGameServerRpc))]
    [HarmonyPrefix]
    private static void EndGameServerRpcPrefix(StartOfRound __instance, int playerClientId, ref bool __state)
    {
        // True only if the ship has landed, did not leave automatically, and is either not yet
        // leaving or the caller id is 0. For example, a ship already leaving with caller id 3
        // gives false.
        __state = __instance.shipHasLanded &&
                  !__instance.shipLeftAutomatically &&
                  (!__instance.shipIsLeaving || playerClientId == 0);
    }

    [HarmonyPatch(nameof(StartOfRound.EndGameServerRpc))]
    [HarmonyPostfix]
    private static void EndGameServerRpcPostfix(bool __state)
    {
        if (!__state ||
            !TemporalStorm.active ||
            NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        var manager = TemporalInstabilityManager.Instance;
        if (manager != null &&
            manager.IsSpawned &&
            manager.spatialTearsRevealed)
        {
            // The current server time is passed so every receiver works from the same timestamp.
            manager.OpenSpatialTearsRpc(NetworkManager.Singleton.ServerTime.Time);
        }
    }
}
