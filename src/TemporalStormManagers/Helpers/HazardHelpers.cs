using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using static TemporalStormWeather.Utils.Utility;
namespace TemporalStormWeather.TemporalStormManagers.Helpers;
/// <summary>
/// Placement checks for outside temporal rifts, plus their tuning values.
/// </summary>
internal static class HazardHelpers
{
#region Variables
internal static readonly RiftState state = new RiftState();

#endregion

#region Internal Methods
internal static bool OutsideFloorTagsMatch(Collider collider, string[] spawnableFloorTags)
{
  // An empty or null tag list means any floor is allowed.
  if (spawnableFloorTags == null || spawnableFloorTags.Length == 0)
  {
    return true;
  }

  for (int index = 0; index < spawnableFloorTags.Length; index++)
  {
    if (collider.CompareTag(tag: spawnableFloorTags[index]))
    {
      return true;
    }
  }

  return false;
}
#endregion

#region Internal Methods
/// <summary>
/// Picks the nearest usable hit, since RaycastNonAlloc does not sort. Hits past the buffer size are
/// lost.
/// </summary>
internal static bool FindClosestRaycastHit(Vector3 origin, Vector3 direction, RaycastHit[] hits, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, out RaycastHit closestHit, System.Func<Collider, bool> skipCollider = null)
{
  int hitCount = Physics.RaycastNonAlloc(origin: origin, direction: direction, results: hits, maxDistance: maxDistance, layerMask: layerMask, queryTriggerInteraction: queryTriggerInteraction);
  float closestDistance = float.MaxValue;
  closestHit = default;
  for (int index = 0; index < hitCount; index++)
  {
    RaycastHit hit = hits[index];

    // Unity fills zeroed entries when the preallocated buffer is larger than the result
    if (hit.collider == null || hit.distance >= closestDistance)
    {
      continue;
    }

    // skipCollider runs only for hits closer than the best so far, so it is not called for every
    // hit.
    if (skipCollider != null && skipCollider(hit.collider))
    {
      continue;
    }

    closestDistance = hit.distance;
    closestHit = hit;
  }

  // With no usable hit, closestHit stays default and its collider is null.
  return closestHit.collider != null;
}
#endregion

/// <summary>Returns whether a validated outside point is inside a protected area.</summary>
#region Internal Methods
internal static bool IsOutsidePositionDenied(Vector3 position, float objectWidth, EntranceTeleport[] entranceTeleports, Transform[] shipSpawnPathPoints, GameObject[] spawnDenialPoints, GameObject itemShipLandingNode)
{
  // Ship path points and denial points may be null, but entranceTeleports must not be.
  if (shipSpawnPathPoints != null)
  {
    for (int index = 0; index < shipSpawnPathPoints.Length; index++)
    {
      // Clearance is the object width plus 6 units. For example, a 2-wide rift must be at least 8
      // units from each point.
      if (Vector3.Distance(a: shipSpawnPathPoints[index].position, b: position) < objectWidth + 6f)
      {
        return true;
      }
    }
  }

  for (int index = 0; index < entranceTeleports.Length; index++)
  {
    if (Vector3.Distance(a: entranceTeleports[index].transform.position, b: position) < objectWidth + 6f)
    {
      return true;
    }
  }

  if (spawnDenialPoints != null)
  {
    for (int index = 0; index < spawnDenialPoints.Length; index++)
    {
      if (Vector3.Distance(a: spawnDenialPoints[index].transform.position, b: position) < objectWidth + 6f)
      {
        return true;
      }
    }
  }

  // The item ship landing node gets a smaller margin of width plus 4.
  return itemShipLandingNode != null
    && Vector3.Distance(a: itemShipLandingNode.transform.position, b: position) < objectWidth + 4f;
}
#endregion

/// <summary>Finds a valid outside placement near a random candidate point.</summary>
#region Internal Methods
internal static bool FindOutsideSpawnPosition(Vector3 candidate, float objectWidth, string[] spawnableFloorTags, RaycastHit[] raycastHits, int groundLayerMask, EntranceTeleport[] entranceTeleports, Transform[] shipSpawnPathPoints, GameObject[] spawnDenialPoints, GameObject itemShipLandingNode, out Vector3 spawnPosition, out Vector3 surfaceNormal, out string reason)
{
  // Project the random point onto the ground layer
  spawnPosition = candidate;
  surfaceNormal = Vector3.up;
  // The cast starts at the candidate, so ground above that point is never found.
  if (!FindClosestRaycastHit(origin: candidate, direction: Vector3.down, hits: raycastHits, maxDistance: 100f, layerMask: groundLayerMask, queryTriggerInteraction: QueryTriggerInteraction.Ignore, out RaycastHit groundHit))
  {
    reason = "No allowed ground layer found";
    return false;
  }

  // Only allow ground whose tag is in the configured list
  if (!OutsideFloorTagsMatch(collider: groundHit.collider, spawnableFloorTags: spawnableFloorTags))
  {
    reason = "Ground tag " + groundHit.collider.tag + " is not allowed";
    return false;
  }

  // Use the game's edge validation at the hit point
  spawnPosition = RoundManager.Instance.PositionEdgeCheck(navMeshPos: groundHit.point, objectWidth: objectWidth);

  // Orient the model to the actual surface instead of a world-up normal on slopes
  surfaceNormal = groundHit.normal;
  // PositionEdgeCheck signals a failed edge check with Vector3.zero. The normal is reset so
  // callers never get a hit normal without a position.
  if (spawnPosition == Vector3.zero)
  {
    surfaceNormal = Vector3.up;
    reason = "Too close to a NavMesh edge";
    return false;
  }

  // Keep the same clearance vanilla applies around ship, entrances, and blacklisted areas
  if (IsOutsidePositionDenied(position: spawnPosition, objectWidth: objectWidth, entranceTeleports: entranceTeleports, shipSpawnPathPoints: shipSpawnPathPoints, spawnDenialPoints: spawnDenialPoints, itemShipLandingNode: itemShipLandingNode))
  {
    reason = "Inside a spawn denial area";
    return false;
  }

  // On success the reason is empty rather than null.
  reason = string.Empty;
  return true;
}
#endregion

#region Internal Methods
internal static void SetRendererVisibility(Transform root, bool visible)
{
  Renderer[] renderers = root.GetComponentsInChildren<Renderer>(includeInactive: true);
  for (int index = 0; index < renderers.Length; index++)
  {
    renderers[index].enabled = visible;
  }
}
#endregion

/// <summary>Copies weather hazard settings into the shared runtime state.</summary>
#region Internal Methods
internal static void Initialise()
{
  // Keep hazard settings in one runtime state object for editing clarity.
  state.spawnStartInstability = TemporalStorm.RiftSpawnStartInstability;
  state.fullSpawnInstability = TemporalStorm.RiftFullSpawnInstability;
  // Spawning starts at instability 35 and reaches full rate at 100, with at most 8 rifts at least
  // 20 units apart.
  state.maximumAliveRifts = TemporalStorm.RiftMaximumAlive;
  state.minimumDistanceBetweenRifts = TemporalStorm.RiftMinimumDistance;
  state.processIntervalSeconds = TemporalStorm.RiftProcessIntervalSeconds;
  state.minimumSpawnDelaySeconds = TemporalStorm.RiftMinimumSpawnDelaySeconds;
  state.maximumSpawnDelaySeconds = TemporalStorm.RiftMaximumSpawnDelaySeconds;
  state.despawnDelaySeconds = TemporalStorm.RiftDespawnDelaySeconds;
  state.insideNodeSearchRadius = TemporalStorm.RiftInsideNodeSearchRadius;
  state.outsideNodeSearchRadius = TemporalStorm.RiftOutsideNodeSearchRadius;

  // Keep the attempt counts infrequent so failing to find a valid spot does not hitch
  state.insidePlacementAttempts = TemporalStorm.RiftInsidePlacementAttempts;
  state.outsidePlacementAttempts = TemporalStorm.RiftOutsidePlacementAttempts;
}
#endregion
}
