/*
 * Turns a configured list of namespaced keys into a typed set, and decides whether a grabbable
 * item qualifies for Dawn item handling. An item qualifies only if it has item properties and Dawn
 * info, is conductive unless non-conductive items are allowed, and has no TemporalGearItem. It
 * must also be in the ship room or inside registered ship bounds, unless the mode is
 * StormShipSnapshot, and it must not be held.
 */
using System;
using System.Collections.Generic;
using Dawn;
using GameNetcodeStuff;
using TemporalStormWeather.Items;
using HatLib.Tools;
using UnityEngine;

namespace TemporalStormWeather.Utils;

internal static class DawnConfigUtils
{
    public static HashSet<NamespacedKey<TInfo>> ParseNamespacedKeySet<TInfo>(string configuredKeys)
        where TInfo : INamespaced
    {
        HashSet<NamespacedKey<TInfo>> keys = new();
        if (string.IsNullOrWhiteSpace(configuredKeys))
        {
            return keys;
        }

        foreach (string rawKey in configuredKeys.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmedKey = rawKey.Trim();
            // Entries that fail to parse are skipped without error, and repeated keys collapse
            // into one set entry.
            if (NamespacedKey.TryParse(trimmedKey, out NamespacedKey parsedKey))
            {
                keys.Add(parsedKey.AsTyped<TInfo>());
            }
        }

        return keys;
    }

    public static bool CanUseDawnItem(GrabbableObject item, bool includeNonConductive, DawnItemPersistenceMode persistenceMode)
    {
        if (item.itemProperties != null &&
            (item.itemProperties.isConductiveMetal || includeNonConductive) &&
            item.GetComponent<TemporalGearItem>() == null &&
            item.itemProperties.GetDawnInfo() != null)
        {
            return (persistenceMode == DawnItemPersistenceMode.StormShipSnapshot || item.isInShipRoom || ShipBoundsRegistry.Contains(item.transform.position)) &&
                   !item.isHeld && item.playerHeldBy == null && !item.isHeldByEnemy;
        }

        return false;
    }
}
