/*
 * Puts a ship unlockable's audio sources back into pitch tracking when it leaves storage,
 * mirroring the removal done when it is stored. The server postfix handles the host and the client
 * postfix handles non-host clients, so each machine re-adds the sources once.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using Unity.Netcode;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches
{
    [HarmonyPatch(nameof(StartOfRound.ReturnUnlockableFromStorageServerRpc))]
    [HarmonyPostfix]
    private static void ReturnUnlockableFromStorageServerRpcPostfix(StartOfRound __instance, int unlockableID)
    {
        if (NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.IsServer ||
            unlockableID < 0 ||
            unlockableID >= __instance.unlockablesList.unlockables.Count)
        {
            return;
        }

        // An unlockable still marked as in storage means the return did not happen, so nothing is
        // added.
        if (__instance.unlockablesList.unlockables[unlockableID].inStorage)
        {
            return;
        }

        AudioHelpers.pitchState.AddShipUnlockableAudioSources(unlockableID);
    }

    [HarmonyPatch(nameof(StartOfRound.ReturnUnlockableFromStorageClientRpc))]
    [HarmonyPostfix]
    private static void ReturnUnlockableFromStorageClientRpcPostfix(StartOfRound __instance, int unlockableID)
    {
        // The host returns here because the server-RPC postfix already added the sources; only
        // non-host clients continue.
        if (NetworkManager.Singleton == null ||
            NetworkManager.Singleton.IsServer ||
            unlockableID < 0 ||
            unlockableID >= __instance.unlockablesList.unlockables.Count)
        {
            return;
        }

        if (__instance.unlockablesList.unlockables[unlockableID].inStorage)
        {
            return;
        }

        AudioHelpers.pitchState.AddShipUnlockableAudioSources(unlockableID);
    }
}
