/*
 * Network-serializable record of one rust hazard spawn: spawn id, hazard index, position, terrain
 * normal and yaw, with value equality over all five fields.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

internal struct RustHazardSpawn : INetworkSerializable, IEquatable<RustHazardSpawn>
{
    /// <summary>
    /// The same method both reads and writes, so this field order is the wire layout; reordering it
    /// changes what peers decode.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SpawnId);
        serializer.SerializeValue(ref HazardIndex);
        serializer.SerializeValue(ref Position);
        serializer.SerializeValue(ref TerrainNormal);
        serializer.SerializeValue(ref Yaw);
    }

    public readonly bool Equals(RustHazardSpawn other)
    {
        return SpawnId == other.SpawnId
            && HazardIndex == other.HazardIndex
            && Position == other.Position
            && TerrainNormal == other.TerrainNormal
            && Yaw.Equals(other.Yaw);
    }

    public override readonly bool Equals(object obj)
    {
        return obj is RustHazardSpawn other && Equals(other);
    }

    public override readonly int GetHashCode()
    {
        // Hashes only SpawnId. This agrees with Equals, because equal values always share a
        // SpawnId.
        return SpawnId;
    }

    internal int SpawnId;

    internal int HazardIndex;

    internal Vector3 Position;

    internal Vector3 TerrainNormal;

    internal float Yaw;
}
