/*
 * Subscribes round lifecycle handlers to HatLib's RoundEvents; because these are += subscriptions,
 * calling Register twice would run each handler twice. Round start spawns the instability network
 * object on the server only. Ship items loading and the ship leaving both refresh every active
 * ItemEffect. Round end, destroy and local disconnect all clear the gear ragdolls.
 */
using HatLib;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Patches;

internal static class StartOfRoundEvents
{
    internal static void Register()
    {
        RoundEvents.OnRoundStart += RoundStart;
        RoundEvents.OnShipItemsLoaded += RefreshShipItems;
        RoundEvents.OnShipLeft += RefreshShipItems;
        RoundEvents.OnRoundEnd += ClearRagdolls;
        RoundEvents.OnDestroy += ClearRagdolls;
        RoundEvents.OnLocalDisconnect += ClearRagdolls;
    }

    private static void RoundStart(StartOfRound startOfRound)
    {
        if (NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        TemporalInstabilityManager.SpawnServerNetworkObject();
    }

    private static void RefreshShipItems(StartOfRound startOfRound)
    {
        // Inactive objects are excluded, so ItemEffects on disabled items are not refreshed here.
        foreach (var itemEffect in UnityEngine.Object.FindObjectsByType<ItemEffect>(
                     FindObjectsInactive.Exclude,
                     FindObjectsSortMode.None))
        {
            itemEffect.RefreshShipState();
        }
    }

    private static void ClearRagdolls(StartOfRound startOfRound)
    {
        TemporalGearRagdoll.Clear();
    }
}
