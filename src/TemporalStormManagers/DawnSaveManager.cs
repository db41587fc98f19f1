/*
 * Saves and restores item effect state in two ways: as an entry in each item's own Dawn extra save
 * data, and as one list of every active ItemEffect written under the ItemEffectsSaveData key. On
 * collection, an item's effect entry is turned into JSON and stored as a nested object. On load,
 * the server parses that object, attaches an ItemEffect, applies the entry and records the item in
 * restoredFromItemData. The list restore matches each saved entry to a live item with the same
 * namespaced key within 8 units of the saved position. On the server it skips items already in the
 * set, so that filter only works if the per-item restore has already run.
 */
using System;
using System.Collections.Generic;
using Dawn;
using Dawn.Internal;
using HatLib.Tools;
using Newtonsoft.Json.Linq;
using TemporalStormWeather.Items;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.TemporalStormManagers;

/// <summary>
/// Plain container for the list form of the save, kept in a shape that JsonUtility can serialize
/// (serializable class, public fields).
/// </summary>
[Serializable]
internal class TemporalStormItemContractSaveData
{
    /// <summary>
    /// Starts as an empty list, so a fresh container serializes and iterates without null checks.
    /// </summary>
    public List<TemporalStormSavedItem> Items = new();
}

[Serializable]
internal class TemporalStormSavedItem
{
    /// <summary>
    /// World position at save time, used to find the nearest matching live item within
    /// matchingItemMaxDistance.
    /// </summary>
    public Vector3 Position;
    /// <summary>
    /// Parsed with NamespacedKey.TryParse on restore; if the key cannot be parsed, the entry
    /// matches no item and is skipped.
    /// </summary>
    public string ItemNamespacedKey = string.Empty;
    public string ItemName = string.Empty;
    public uint ItemSeed;
    public int ScrapValue;
    public float RusticLevel;
    public float VisualAmount;
    public int State;
    public uint TemporalRollsConsumed;
    /// <summary>
    /// Passed to ItemEffect.Attach on both restore paths.
    /// </summary>
    public bool IncludeNonConductive;
}

public static class DawnSaveManager
{
    /// <summary>
    /// Largest distance in world units between a saved position and a candidate item for them to be
    /// paired.
    /// </summary>
    private const float matchingItemMaxDistance = 8f;

    private static readonly string ItemEffectExtraDataKey = Keys.ItemEffectsSaveData.ToString();
    /// <summary>
    /// Items already given their effect from per-item extra data, so the list restore on the host
    /// does not apply a second entry to them.
    /// </summary>
    private static readonly HashSet<GrabbableObject> restoredFromItemData = new();

    private static DawnSaveSync? itemEffectSync;

    internal static void InitItemEffectSave()
    {
        // Makes the call idempotent, so a repeated init does not subscribe the handlers twice.
        if (itemEffectSync is not null)
        {
            return;
        }

        DawnItemSaveEvents.OnCollectExtraSaveData += CollectItemEffectSaveData;
        DawnItemSaveEvents.OnLoadExtraSaveData += RestoreItemEffectSaveData;

        itemEffectSync = DawnSaveSync.Bind(
            Keys.ItemEffectsSaveData,
            WriteSavedItems,
            RestoreSavedItems,
            false);
    }

    private static void CollectItemEffectSaveData(GrabbableObject item, JObject extraData)
    {
        if (!item.TryGetComponent<ItemEffect>(out var itemEffect))
        {
            return;
        }

        if (!itemEffect.WriteDawnSaveEntry(out var savedItem))
        {
            return;
        }

        // Round-trips through JsonUtility and JObject.Parse so the entry is stored as a nested
        // JObject, which is the form RestoreItemEffectSaveData checks for.
        extraData[ItemEffectExtraDataKey] = JObject.Parse(JsonUtility.ToJson(savedItem));
    }

    private static void RestoreItemEffectSaveData(GrabbableObject item, JObject extraData)
    {
        var networkManager = NetworkManager.Singleton;

        // Only the server applies restored state; clients return here and never fill
        // restoredFromItemData.
        if (networkManager == null || !networkManager.IsServer)
        {
            return;
        }

        if (extraData[ItemEffectExtraDataKey] is not JObject itemData)
        {
            return;
        }

        TemporalStormSavedItem savedItem;

        // Malformed JSON raises ArgumentException from JsonUtility; that item is left without a
        // restored effect.
        try
        {
            savedItem = JsonUtility.FromJson<TemporalStormSavedItem>(itemData.ToString());
        }
        catch (ArgumentException)
        {
            return;
        }

        if (savedItem == null || !ItemEffect.Attach(item, out var itemEffect, savedItem.IncludeNonConductive))
        {
            return;
        }

        itemEffect.ReadDawnSaveEntry(savedItem);
        // Recorded after a successful attach and read, so the list restore can leave this item
        // out.
        restoredFromItemData.Add(item);
    }

    private static string WriteSavedItems()
    {
        var saveData = new TemporalStormItemContractSaveData();

        // Inactive objects are excluded, so effects on disabled items are not written to the list.
        foreach (var itemEffect in Object.FindObjectsByType<ItemEffect>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (itemEffect.WriteDawnSaveEntry(out var savedItem))
            {
                saveData.Items.Add(savedItem);
            }
        }

        // No entries gives an empty string, which ParseSavedItems turns back into an empty
        // container.
        return saveData.Items.Count == 0 ? string.Empty : JsonUtility.ToJson(saveData);
    }

    private static void RestoreSavedItems(string rawSaveData)
    {
        var networkManager = NetworkManager.Singleton;
        // The host skips items restored from per-item data. Clients pass false, which is harmless
        // because their set stays empty.
        var isHost = networkManager != null && networkManager.IsServer;

        RestoreSavedItems(ParseSavedItems(rawSaveData), isHost);
    }

    private static void RestoreSavedItems(TemporalStormItemContractSaveData savedData, bool skipItemsRestoredFromItemData)
    {
        if (savedData.Items.Count == 0)
        {
            return;
        }

        // Each matched candidate is removed below, so one live item gets at most one entry. For
        // example, with two saved entries of the same key near a single item, the first entry
        // takes it and the second needs another candidate in range.
        var candidates = FindItems.Active(item =>
            DawnConfigUtils.CanUseDawnItem(item, true, DawnItemPersistenceMode.Restore) && (!skipItemsRestoredFromItemData || !restoredFromItemData.Contains(item)));

        for (var i = 0; i < savedData.Items.Count; i++)
        {
            var savedItem = savedData.Items[i];
            var closestItem = FindClosestMatchingItem(savedItem, candidates);

            if (closestItem == null)
            {
                continue;
            }

            candidates.Remove(closestItem);

            if (ItemEffect.Attach(closestItem, out var itemEffect, savedItem.IncludeNonConductive))
            {
                itemEffect.ReadDawnSaveEntry(savedItem);
            }
        }
    }

    private static GrabbableObject? FindClosestMatchingItem(TemporalStormSavedItem savedItem, List<GrabbableObject> candidates)
    {
        // An unparsable key returns null, so the caller skips the entry.
        if (!NamespacedKey.TryParse(savedItem.ItemNamespacedKey, out var itemInfo))
        {
            return null;
        }

        return FindItems.ClosestTo(
            itemInfo.AsTyped<DawnItemInfo>(),
            savedItem.Position,
            matchingItemMaxDistance,
            candidates);
    }

    private static TemporalStormItemContractSaveData ParseSavedItems(string rawSaveData)
    {
        if (string.IsNullOrWhiteSpace(rawSaveData))
        {
            return new TemporalStormItemContractSaveData();
        }

        var parsed = JsonUtility.FromJson<TemporalStormItemContractSaveData>(rawSaveData);

        // A null result or a null Items list falls back to an empty container, so callers can read
        // Items.Count safely.
        return parsed?.Items == null ? new TemporalStormItemContractSaveData() : parsed;
    }
}
