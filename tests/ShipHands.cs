using Example;
using HatLib.Tools;
using UnityEngine;

namespace TemporalStormWeather.Tests;

/// <summary>Helper for the item and furniture tests: spawning items and ship furniture, and the local player's
/// hands (grab, look at a trigger, interact) through the game's own members.</summary>
internal static class ShipHands
{
    public static T Spawn<T>(Item item, Vector3 position) where T : GrabbableObject
    {
        PrefabSpawns.Grabbable(item, position, Quaternion.identity, out var grabbable, out var networkObject);
        networkObject.Spawn();
        return (T)grabbable;
    }

    /// <summary>The unlocked furniture of that name, placed in the ship at a position.</summary>
    public static T Furniture<T>(Round round, string name, Vector3 position) where T : Component
    {
        int index = Bundles.Furniture.ShipUnlockables.unlockables.FindIndex(u => u.unlockableName == name);
        round.StartOfRound.SpawnUnlockable(index);
        var furniture = round.StartOfRound.SpawnedShipUnlockables[index];
        furniture.transform.position = position;
        return furniture.GetComponent<T>();
    }

    public static void Grab(Round round, GrabbableObject item) => round.LocalPlayer.GrabObjectClientRpc(true, item.NetworkObject);

    /// <summary>The player looks at the object: the cursor tip the HUD then shows.</summary>
    public static string Hover(Round round, Component target)
    {
        round.LocalPlayer.gameplayCamera.transform.LookAt(target.transform.position);
        round.LocalPlayer.SetHoverTipAndCurrentInteractTrigger();
        return round.LocalPlayer.cursorTip.text;
    }

    public static void Interact(Round round) => round.LocalPlayer.hoveringOverTrigger.Interact(round.LocalPlayer.transform);

    /// <summary>A transform's local turn about its forward axis, in -180..180 degrees.</summary>
    public static float Roll(Transform transform)
    {
        float z = transform.localEulerAngles.z;
        return z > 180f ? z - 360f : z;
    }
}
