using TemporalStormWeather.Hazards;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

// Per-RiftPlacement state during a storm
// Stores the prefab, spawn location, position, rotation,...
internal class RiftPlacement(GameObject prefab, TemporalRiftSpawnLocation spawnLocation, Vector3 position, Quaternion rotation)
{
    /// <summary>
    /// Template that the live rift is created from.
    /// </summary>
    internal readonly GameObject prefab = prefab;

    internal readonly TemporalRiftSpawnLocation spawnLocation = spawnLocation;
    internal readonly Vector3 position = position;

    internal readonly Quaternion rotation = rotation;
    /// <summary>
    /// Starts null and stays null until the rift is spawned; the other fields are fixed at
    /// construction and describe where to spawn it.
    /// </summary>
    internal TemporalRift? rift = null;
}
