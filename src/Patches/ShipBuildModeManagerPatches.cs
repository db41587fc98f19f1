/*
 * Removes stored ship furniture from audio pitching. In each RPC pair, the prefix resolves the
 * network object to its PlaceableShipObject before the original runs and passes it on through
 * __state. The postfix removes the audio sources under its parent object only if the unlockable is
 * now marked as in storage. The server pair handles the host and the client pair handles non-host
 * clients, so each machine removes the sources once.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(ShipBuildModeManager))]
internal static class ShipBuildModeManagerPatches
{
    [HarmonyPatch(nameof(ShipBuildModeManager.StoreObjectServerRpc))]
    [HarmonyPrefix]
    private static void StoreObjectServerRpcPrefix(NetworkObjectReference objectRef, ref PlaceableShipObject? __state)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        if (!objectRef.TryGet(out var netObj))
        {
            return;
        }

        __state = netObj.GetComponentInChildren<PlaceableShipObject>();
    }

    [HarmonyPatch(nameof(ShipBuildModeManager.StoreObjectServerRpc))]
    [HarmonyPostfix]
    private static void StoreObjectServerRpcPostfix(PlaceableShipObject? __state)
    {
        if (__state == null || __state.parentObject == null || StartOfRound.Instance == null)
        {
            return;
        }

        var unlockableId = __state.unlockableID;
        // Unlockable ids outside the list are ignored.
        if (unlockableId < 0 || unlockableId >= StartOfRound.Instance.unlockablesList.unlockables.Count)
        {
            return;
        }

        // Sources are removed only when the original actually marked the unlockable as stored;
        // otherwise they stay tracked.
        if (!StartOfRound.Instance.unlockablesList.unlockables[unlockableId].inStorage)
        {
            return;
        }

        // RemoveAudioSources returns a count, and it is logged only when something was removed.
        var removed = AudioHelpers.pitchState.RemoveAudioSources(__state.parentObject.gameObject);
        if (removed > 0)
        {
            Log.Debug($"Audio pitching removed {removed} unlockable audio sources");
        }
    }

    [HarmonyPatch(nameof(ShipBuildModeManager.StoreShipObjectClientRpc))]
    [HarmonyPrefix]
    private static void StoreShipObjectClientRpcPrefix(NetworkObjectReference objectRef, ref PlaceableShipObject? __state)
    {
        // The host returns here because its server-RPC pair already handled the object; only
        // non-host clients continue.
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer)
        {
            return;
        }

        if (!objectRef.TryGet(out var netObj))
        {
            return;
        }

        __state = netObj.GetComponentInChildren<PlaceableShipObject>();
    }

    [HarmonyPatch(nameof(ShipBuildModeManager.StoreShipObjectClientRpc))]
    [HarmonyPostfix]
    private static void StoreShipObjectClientRpcPostfix(PlaceableShipObject? __state)
    {
        if (__state == null || __state.parentObject == null || StartOfRound.Instance == null)
        {
            return;
        }

        var unlockableId = __state.unlockableID;
        if (unlockableId < 0 || unlockableId >= StartOfRound.Instance.unlockablesList.unlockables.Count)
        {
            return;
        }

        if (!StartOfRound.Instance.unlockablesList.unlockables[unlockableId].inStorage)
        {
            return;
        }

        // Same removal as on the server, run once on each non-host client.
        var removed = AudioHelpers.pitchState.RemoveAudioSources(__state.parentObject.gameObject);
        if (removed > 0)
        {
            Log.Debug($"Audio pitching removed {removed} unlockable audio sources");
        }
    }
}
