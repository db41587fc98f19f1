/*
 * Asset configuring storm hazards: prefabs for rifts, spatial tears and gear piles, mineshaft
 * permissions, rift width, floor tags and gear-pile count, plus any number of rust hazards with
 * their own placement settings. String and settings arrays default to empty rather than null.
 */
using System;
using UnityEngine;

namespace TemporalStormWeather.ScriptableObjects;

[CreateAssetMenu(menuName = "TemporalStorm/TemporalStormHazards", order = 4)]
public class TemporalStormHazardLibrary : ScriptableObject
{
    public GameObject TemporalRiftPrefab;
    public bool AllowRiftsInMineshaft;
    public GameObject SpatialTearPrefab;
    public GameObject GearsPilePrefab;
    public bool AllowGearsPileInMineshaft;
    public float TemporalRiftObjectWidth = 12f;
    public string[] TemporalRiftSpawnableFloorTags = Array.Empty<string>();
    public int GearsPileSpawnCount = 5;
    public RustHazardSettings[] RustHazards = Array.Empty<RustHazardSettings>();
}

/// <summary>
/// Serializable so each entry is edited inline inside the library's RustHazards array.
/// </summary>
[Serializable]
public class RustHazardSettings
{
    public GameObject Prefab;
    public float ObjectWidth = 2f;
    public string[] SpawnableFloorTags = Array.Empty<string>();
    public bool AlignWithTerrain;
    public bool SpawnFacingAwayFromWall;
    public Vector3 RotationOffset;
}
