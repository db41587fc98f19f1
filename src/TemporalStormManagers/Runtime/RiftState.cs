/*
 * Chooses and scores up to sixteen rift spawn positions each round, then spawns and despawns rift
 * network objects so their count follows the instability level. BuildRiftPlacements must run first
 * as a coroutine: it gathers trees, no-spawn volumes and kill triggers, sets the layer masks, then
 * fills riftPlacements through FindInsidePlacement or FindOutsidePlacement and
 * EvaluateRiftPlacement. RunRiftDirector then calls MatchRiftCountToInstability on a fixed
 * interval, which spawns into free slots or despawns the rift farthest from players. TrackRift and
 * RemoveRift link live rifts to their slots, which decides which slots count as free, and Reset
 * clears all of this state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

internal class RiftState
{
    /// <summary>
    /// Total slots per round; when both inside and outside spawning are possible each side gets
    /// half, so 8 and 8.
    /// </summary>
    private const int RiftPlacementCount = 16;
    private const int RiftsPerLocation = RiftPlacementCount / 2;
    private const float RiftWallSearchDistance = 12f;
    /// <summary>
    /// Outside attempts up to this number never clear trees; later attempts may destroy trees that
    /// block an otherwise clean spot. It also scales the penalty for a candidate with no ground
    /// below it (20 * 50 = 1000).
    /// </summary>
    private const int StrictPlacementAttempts = 20;
    private const float RiftNavMeshEdgeDistance = 0.5f;
    private const float TreeDestroyRange = 1f;
    /// <summary>
    /// Rifts currently alive, added by TrackRift and removed by RemoveRift; its count is compared
    /// with the wanted count on every director tick.
    /// </summary>
    internal readonly List<TemporalRift> trackedRifts = [];
    private readonly List<RiftPlacement> riftPlacements = [];
    private readonly List<Collider> treeColliders = [];
    /// <summary>
    /// No-spawn boxes stored as their transform plus local center and size, so the test in
    /// EvaluateRiftPlacement runs in the volume's own space.
    /// </summary>
    private readonly List<(Transform volume, Vector3 center, Vector3 size, string name)> noSpawnVolumes = [];
    private readonly List<Collider> killTriggerColliders = [];
    /// <summary>
    /// Created without a seed; it drives node choice, NavMesh sampling, rotations, delays and slot
    /// choice.
    /// </summary>
    private readonly System.Random riftRandom = new();
    /// <summary>
    /// Shared result buffers for the floor and wall ray casts and the capsule overlap, reused so
    /// each check avoids a new allocation.
    /// </summary>
    private readonly RaycastHit[] placementRaycastHits = new RaycastHit[16];
    private readonly Collider[] placementOverlapColliders = new Collider[32];
    internal float spawnStartInstability;
    internal float fullSpawnInstability;
    internal int maximumAliveRifts;
    internal float minimumDistanceBetweenRifts;
    internal float processIntervalSeconds;
    internal float minimumSpawnDelaySeconds;
    internal float maximumSpawnDelaySeconds;
    internal float despawnDelaySeconds;
    internal float insideNodeSearchRadius;
    internal float outsideNodeSearchRadius;
    internal int insidePlacementAttempts;
    internal int outsidePlacementAttempts;
    private int groundLayerMask;
    private int obstructionLayerMask;
    private int wallLayerMask;
    internal float instabilityLevel;
    internal float nextRiftSpawnTime;
    internal float nextRiftDespawnTime;

    /// <summary>
    /// Stores the clamped level; MatchRiftCountToInstability reads it on its next tick.
    /// </summary>
    public void SetTemporalInstabilityLevel(float value)
    {
        instabilityLevel = Utility.ClampInstability(value);
    }

    /// <summary>
    /// Coroutine that rebuilds every placement for the current level, yielding a frame after each
    /// failed attempt and after each slot so the ray casts are spread over frames.
    /// </summary>
    internal IEnumerator BuildRiftPlacements()
    {
        // Lists are cleared first, so a second run replaces rather than adds to the previous
        // level's data.
        riftPlacements.Clear();
        treeColliders.Clear();
        noSpawnVolumes.Clear();
        killTriggerColliders.Clear();
        TemporalStormHazardLibrary hazardLibrary = TemporalStorm.HazardLibrary;
        if (hazardLibrary == null)
        {
            Log.Error("Temporal Rift prefab is missing from the hazard library");
            yield break;
        }
        GameObject? riftPrefabObject = hazardLibrary.TemporalRiftPrefab;
        if (riftPrefabObject == null)
        {
            Log.Error("Temporal Rift prefab is missing from the hazard library");
            yield break;
        }
        TemporalRift? riftPrefab = riftPrefabObject.GetComponentInChildren<TemporalRift>(true);
        if (riftPrefab == null)
        {
            Log.Error("Temporal Rift prefab is missing from the hazard library");
            yield break;
        }
        // Inside spawning needs inside AI nodes, and is barred in dungeon type 4 unless the hazard
        // library allows it.
        bool canSpawnInside = RoundManager.Instance.insideAINodes.Length != 0 && (RoundManager.Instance.currentDungeonType != 4 || hazardLibrary.AllowRiftsInMineshaft);
        bool canSpawnOutside = RoundManager.Instance.outsideAINodes.Length != 0;
        if (!canSpawnInside && !canSpawnOutside)
        {
            Log.Warn("Temporal Rift has no usable spawn settings on this moon");
            yield break;
        }
        // Masks are set here and used by EvaluateRiftPlacement and TooCloseToWall, so those checks
        // depend on this method having reached this point.
        groundLayerMask = LayerMask.GetMask("Default", "Room", "NavigationSurface", "Terrain");
        obstructionLayerMask = LayerMask.GetMask("Water", "Props", "MapHazards");
        wallLayerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        GameObject[] treeObjects = GameObject.FindGameObjectsWithTag("Tree");
        for (int i = 0; i < treeObjects.Length; i++)
            treeColliders.AddRange(treeObjects[i].GetComponentsInChildren<Collider>());
        int noSpawnObstacleVolumeCount = 0;
        foreach (NavMeshObstacle obstacle in UnityEngine.Object.FindObjectsByType<NavMeshObstacle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Accepts the exact name or that name followed by " (", the form Unity gives
            // duplicated objects; disabled obstacles are skipped.
            if (!obstacle.enabled ||
                (obstacle.name != "DontSpawnPropsInArea" &&
                 !obstacle.name.StartsWith("DontSpawnPropsInArea (")))
            {
                continue;
            }
            noSpawnVolumes.Add((obstacle.transform, obstacle.center, obstacle.size, obstacle.name));
            noSpawnObstacleVolumeCount++;
        }
        int noSpawnModifierVolumeCount = 0;
        foreach (NavMeshModifierVolume modifier in UnityEngine.Object.FindObjectsByType<NavMeshModifierVolume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!modifier.enabled ||
                (modifier.name != "DontSpawn" &&
                 !modifier.name.StartsWith("DontSpawn (")))
            {
                continue;
            }
            noSpawnVolumes.Add((modifier.transform, modifier.center, modifier.size, modifier.name));
            noSpawnModifierVolumeCount++;
        }
        foreach (InteractTrigger interactTrigger in UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // An interact trigger counts as a kill trigger when one of its persistent, not
            // switched off listeners calls KillPlayer on a KillLocalPlayer target.
            int persistentEventCount = interactTrigger.onInteract.GetPersistentEventCount();
            for (int i = 0; i < persistentEventCount; i++)
            {
                if (interactTrigger.onInteract.GetPersistentListenerState(i) == UnityEngine.Events.UnityEventCallState.Off ||
                    interactTrigger.onInteract.GetPersistentTarget(i) is not KillLocalPlayer ||
                    interactTrigger.onInteract.GetPersistentMethodName(i) != "KillPlayer")
                {
                    continue;
                }
                Collider[] triggerColliders = interactTrigger.GetComponents<Collider>();
                for (int colliderIndex = 0; colliderIndex < triggerColliders.Length; colliderIndex++)
                    if (triggerColliders[colliderIndex].enabled) killTriggerColliders.Add(triggerColliders[colliderIndex]);
                // Stops after the first matching listener so the trigger's colliders are not added
                // twice.
                break;
            }
        }
        if (ConfigManager.DebugLogsEnabled.Value)
            Log.Debug($"Temporal Rift placement found {noSpawnObstacleVolumeCount} obstacle volumes, {noSpawnModifierVolumeCount} not walkable volumes, and {killTriggerColliders.Count} kill trigger colliders");
        EntranceTeleport[] entranceTeleports = UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Transform[] shipSpawnPathPoints = RoundManager.Instance.shipSpawnPathPoints;
        GameObject[] spawnDenialPoints = GameObject.FindGameObjectsWithTag("SpawnDenialPoint");
        GameObject itemShipLandingNode = GameObject.FindGameObjectWithTag("ItemShipLandingNode");
        // Both locations usable gives 8 inside and 8 outside; only one usable gives all 16 to it;
        // an unusable location gets 0.
        int wantedInside = canSpawnInside ? canSpawnOutside ? RiftsPerLocation : RiftPlacementCount : 0;
        int wantedOutside = canSpawnOutside ? canSpawnInside ? RiftsPerLocation : RiftPlacementCount : 0;
        int insideCount = 0;
        int outsideCount = 0;
        if (canSpawnInside)
        {
            for (int slotIndex = 0; slotIndex < wantedInside; slotIndex++)
            {
                Vector3 leastRestrictedPosition = Vector3.zero;
                // int.MaxValue means no scored candidate yet; a candidate whose evaluation bailed
                // out also reports int.MaxValue and so is never kept.
                int fewestRestrictions = int.MaxValue;
                bool placementFound = false;
                for (int attempt = 1; attempt <= insidePlacementAttempts; attempt++)
                {
                    if (FindInsidePlacement(riftPrefabObject, riftPrefab, slotIndex + 1, attempt, out RiftPlacement? placement, out Vector3 candidate, out int candidateRestrictions, out string candidateReason))
                    {
                        riftPlacements.Add(placement!);
                        insideCount++;
                        placementFound = true;
                        break;
                    }
                    // Strict less-than keeps the earliest candidate among equal scores, e.g.
                    // scores 2, 1, 1 keep the second attempt.
                    if (candidateRestrictions < fewestRestrictions)
                    {
                        leastRestrictedPosition = candidate;
                        fewestRestrictions = candidateRestrictions;
                    }
                    LogPlacement(TemporalRiftSpawnLocation.Inside, slotIndex + 1, attempt, candidate, candidateReason);
                    yield return null;
                }
                // When no attempt was clean, the least restricted candidate is still used, so a
                // slot is only lost if no attempt produced a score. A zero attempt count also
                // skips this.
                if (!placementFound && fewestRestrictions < int.MaxValue)
                {
                    float rotation = Utility.RandomRange(riftRandom, 0f, 360f);
                    riftPlacements.Add(new RiftPlacement(riftPrefabObject, TemporalRiftSpawnLocation.Inside, leastRestrictedPosition, Quaternion.Euler(0f, rotation, 0f)));
                    insideCount++;
                    LogPlacement(TemporalRiftSpawnLocation.Inside, slotIndex + 1, insidePlacementAttempts, leastRestrictedPosition, $"Placed least restricted candidate with {fewestRestrictions} restrictions");
                }
                yield return null;
            }
        }
        if (canSpawnOutside)
        {
            for (int slotIndex = 0; slotIndex < wantedOutside; slotIndex++)
            {
                Vector3 leastRestrictedPosition = Vector3.zero;
                int fewestRestrictions = int.MaxValue;
                bool placementFound = false;
                for (int attempt = 1; attempt <= outsidePlacementAttempts; attempt++)
                {
                    // Logged once per slot, on the first attempt that FindOutsidePlacement runs
                    // with tree clearing on.
                    if (attempt == StrictPlacementAttempts + 1)
                        Log.Debug($"Temporal Rift outside slot {slotIndex + 1} can clear intersecting trees");
                    if (FindOutsidePlacement(hazardLibrary, riftPrefabObject, riftPrefab, entranceTeleports, shipSpawnPathPoints, spawnDenialPoints, itemShipLandingNode, slotIndex + 1, attempt, out RiftPlacement? placement, out Vector3 candidate, out int candidateRestrictions, out string candidateReason))
                    {
                        riftPlacements.Add(placement!);
                        outsideCount++;
                        placementFound = true;
                        break;
                    }
                    if (candidateRestrictions < fewestRestrictions)
                    {
                        leastRestrictedPosition = candidate;
                        fewestRestrictions = candidateRestrictions;
                    }
                    LogPlacement(TemporalRiftSpawnLocation.Outside, slotIndex + 1, attempt, candidate, candidateReason);
                    yield return null;
                }
                if (!placementFound && fewestRestrictions < int.MaxValue)
                {
                    float rotation = Utility.RandomRange(riftRandom, 0f, 360f);
                    riftPlacements.Add(new RiftPlacement(riftPrefabObject, TemporalRiftSpawnLocation.Outside, leastRestrictedPosition, Quaternion.Euler(0f, rotation, 0f)));
                    outsideCount++;
                    LogPlacement(TemporalRiftSpawnLocation.Outside, slotIndex + 1, outsidePlacementAttempts, leastRestrictedPosition, $"Placed least restricted candidate with {fewestRestrictions} restrictions");
                }
                yield return null;
            }
        }
        if (ConfigManager.DebugLogsEnabled.Value)
            Log.Debug($"Temporal Rift placement prepared with {insideCount} inside and {outsideCount} outside slots");
        // Fewer than sixteen slots only happens when slots had no scored candidate or a location
        // was unusable.
        if (riftPlacements.Count < RiftPlacementCount)
            Log.Warn($"Generated {riftPlacements.Count} of {RiftPlacementCount} Temporal Rift locations");
    }

    /// <summary>
    /// Runs until the coroutine is stopped; the wait object is built once, so changing
    /// processIntervalSeconds later has no effect on a running director.
    /// </summary>
    internal IEnumerator RunRiftDirector()
    {
        WaitForSeconds processWait = new(processIntervalSeconds);
        while (true)
        {
            MatchRiftCountToInstability();
            yield return processWait;
        }
    }

    private void MatchRiftCountToInstability()
    {
        // Maps the instability level into a severity between the spawn start and full spawn
        // thresholds, then Lerp scales it to a rift count. For example, 6 maximum rifts at
        // severity 0.5 wants 3; Mathf.RoundToInt rounds halves to even, so 2.5 gives 2.
        float severity = Utility.InstabilityProgress(instabilityLevel, spawnStartInstability, fullSpawnInstability);
        int wantedRifts = Mathf.RoundToInt(Mathf.Lerp(0f, maximumAliveRifts, severity));
        // At most one rift is spawned or despawned per tick, each gated by its own timer.
        if (trackedRifts.Count < wantedRifts && Time.time >= nextRiftSpawnTime)
        {
            // The spawn timer only advances on success, so a failed spawn is retried on the next
            // tick.
            if (SpawnTemporalRift())
                nextRiftSpawnTime = Time.time + Utility.RandomRange(riftRandom, minimumSpawnDelaySeconds, maximumSpawnDelaySeconds);
        }
        else if (trackedRifts.Count > wantedRifts && Time.time >= nextRiftDespawnTime)
        {
            // Picks the rift whose nearest living player is farthest away; with no living players
            // every distance is infinity and the first rift stays chosen.
            TemporalRift? farthestRift = trackedRifts[0];
            float farthestDistance = ClosestPlayerSqrDistance(farthestRift.transform.position);
            for (int i = 1; i < trackedRifts.Count; i++)
            {
                TemporalRift rift = trackedRifts[i];
                if (rift == null)
                    continue;
                float distance = ClosestPlayerSqrDistance(rift.transform.position);
                if (distance > farthestDistance)
                {
                    farthestRift = rift;
                    farthestDistance = distance;
                }
            }
            DespawnTrackedRift(farthestRift);
            // The despawn delay is fixed, unlike the random spawn delay.
            nextRiftDespawnTime = Time.time + despawnDelaySeconds;
        }
    }

    /// <summary>
    /// Tries one inside candidate: a random inside AI node, then a random NavMesh point near it.
    /// Returns true only when the candidate has zero restrictions; otherwise the caller receives
    /// the candidate, its score and the first reason.
    /// </summary>
    private bool FindInsidePlacement(GameObject riftPrefabObject, TemporalRift riftPrefab, int slotIndex, int attempt, out RiftPlacement? placement, out Vector3 candidate, out int restrictions, out string reason)
    {
        GameObject[] nodes = RoundManager.Instance.insideAINodes;
        GameObject searchNode = nodes[riftRandom.Next(0, nodes.Length)];
        candidate = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(searchNode.transform.position, insideNodeSearchRadius, default, riftRandom);
        // Read straight after the sampling call, since it reports on that call's result.
        bool foundNavMeshPosition = RoundManager.Instance.GotNavMeshPositionResult;
        // A failed NavMesh search falls back to the node itself and adds one restriction below.
        if (!foundNavMeshPosition) candidate = searchNode.transform.position;
        // Null floor tags make EvaluateRiftPlacement run the no-spawn volume and kill trigger
        // checks, and clearing trees is off for every inside attempt.
        if (!EvaluateRiftPlacement(candidate, riftPrefab, null, false, out Vector3 position, out _, out restrictions, out reason))
        {
            placement = null;
            return false;
        }
        candidate = position;
        if (!foundNavMeshPosition)
        {
            restrictions++;
            if (reason.Length == 0) reason = "NavMesh search failed";
        }
        if (restrictions > 0)
        {
            placement = null;
            return false;
        }
        float rotation = Utility.RandomRange(riftRandom, 0f, 360f);
        placement = new RiftPlacement(riftPrefabObject, TemporalRiftSpawnLocation.Inside, position, Quaternion.Euler(0f, rotation, 0f));
        LogPlacement(TemporalRiftSpawnLocation.Inside, slotIndex, attempt, position, "Placed");
        return true;
    }

    /// <summary>
    /// Same flow as FindInsidePlacement for outside nodes, plus floor tag filtering, tree clearing
    /// on later attempts and the outside spawn denial test, which each add to the restriction
    /// count.
    /// </summary>
    private bool FindOutsidePlacement(TemporalStormHazardLibrary hazardLibrary, GameObject riftPrefabObject, TemporalRift riftPrefab, EntranceTeleport[] entranceTeleports, Transform[] shipSpawnPathPoints, GameObject[] spawnDenialPoints, GameObject itemShipLandingNode, int slotIndex, int attempt, out RiftPlacement? placement, out Vector3 candidate, out int restrictions, out string reason)
    {
        GameObject[] nodes = RoundManager.Instance.outsideAINodes;
        GameObject searchNode = nodes[riftRandom.Next(0, nodes.Length)];
        candidate = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(searchNode.transform.position, outsideNodeSearchRadius, default, riftRandom);
        bool foundNavMeshPosition = RoundManager.Instance.GotNavMeshPositionResult;
        if (!foundNavMeshPosition) candidate = searchNode.transform.position;
        // With the default 20 strict attempts, attempt 21 onward may clear trees.
        bool clearTrees = attempt > StrictPlacementAttempts;
        if (!EvaluateRiftPlacement(candidate, riftPrefab, hazardLibrary.TemporalRiftSpawnableFloorTags, clearTrees, out Vector3 position, out _, out restrictions, out reason))
        {
            placement = null;
            return false;
        }
        candidate = position;
        if (!foundNavMeshPosition)
        {
            restrictions++;
            if (reason.Length == 0) reason = "NavMesh search failed";
        }
        if (HazardHelpers.IsOutsidePositionDenied(position, hazardLibrary.TemporalRiftObjectWidth, entranceTeleports, shipSpawnPathPoints, spawnDenialPoints, itemShipLandingNode))
        {
            restrictions++;
            if (reason.Length == 0) reason = "Inside a spawn denial area";
        }
        if (restrictions > 0)
        {
            placement = null;
            return false;
        }
        float rotation = Utility.RandomRange(riftRandom, 0f, 360f);
        placement = new RiftPlacement(riftPrefabObject, TemporalRiftSpawnLocation.Outside, position, Quaternion.Euler(0f, rotation, 0f));
        LogPlacement(TemporalRiftSpawnLocation.Outside, slotIndex, attempt, position, "Placed");
        return true;
    }

    /// <summary>
    /// Drops the candidate to the ground and counts how many placement rules it breaks, recording
    /// the first broken rule as the reason. Returns false only when the rift's bounds collider is
    /// not a capsule; a missing floor still returns true, but with a score of 1000 so it is picked
    /// only when nothing better exists.
    /// </summary>
    private bool EvaluateRiftPlacement(Vector3 candidate, TemporalRift riftPrefab, string[]? spawnableFloorTags, bool clearTrees, out Vector3 position, out Vector3 surfaceNormal, out int restrictions, out string reason)
    {
        if (riftPrefab.boundsCollider is not CapsuleCollider boundsCapsule)
        {
            position = Vector3.zero;
            surfaceNormal = Vector3.up;
            restrictions = int.MaxValue;
            reason = "rift bounds collider is not a capsule";
            return false;
        }
        float radius = boundsCapsule.radius;
        float height = boundsCapsule.height;
        Vector3 floorPosition = candidate;
        // Casts down from 2 units above the candidate for up to 100 units, taking the closest hit
        // on the ground layers and ignoring triggers.
        if (!HazardHelpers.FindClosestRaycastHit(floorPosition + Vector3.up * 2f, Vector3.down, placementRaycastHits, 100f, groundLayerMask, QueryTriggerInteraction.Ignore, out RaycastHit floorHit))
        {
            position = candidate;
            surfaceNormal = Vector3.up;
            restrictions = StrictPlacementAttempts * 50;
            reason = "No allowed ground layer found";
            return true;
        }
        floorPosition = floorHit.point;
        surfaceNormal = floorHit.normal;
        restrictions = 0;
        reason = string.Empty;
        if (TooCloseToWall(floorPosition, boundsCapsule.center.y, radius))
        {
            restrictions++;
            reason = "Too close to a wall";
        }
        if (spawnableFloorTags != null && !HazardHelpers.OutsideFloorTagsMatch(floorHit.collider, spawnableFloorTags))
        {
            restrictions++;
            if (reason.Length == 0) reason = $"Ground tag {floorHit.collider.tag} is not allowed";
        }
        // Any result that is zero or moved from the floor point counts as too close to a NavMesh
        // edge.
        Vector3 edgeCheckedPosition = RoundManager.Instance.PositionEdgeCheck(floorPosition, RiftNavMeshEdgeDistance);
        if (edgeCheckedPosition == Vector3.zero || edgeCheckedPosition != floorPosition)
        {
            restrictions++;
            if (reason.Length == 0) reason = $"Too close to a NavMesh edge at {floorPosition}";
        }
        // No-spawn volumes and kill triggers are checked only for inside candidates, which are the
        // calls that pass no floor tags.
        if (spawnableFloorTags == null)
        {
            for (int i = 0; i < noSpawnVolumes.Count; i++)
            {
                (Transform? volume, Vector3 center, Vector3 size, string name) = noSpawnVolumes[i];
                if (volume == null)
                    continue;
                // The floor point is moved into the volume's local space and compared with half
                // its size, so rotated and scaled boxes work. For example, size (4, 2, 4) gives
                // half size (2, 1, 2), and a local offset of (1.5, 0.5, -2) is inside because the
                // limits are inclusive.
                Vector3 offset = volume.InverseTransformPoint(floorPosition) - center;
                Vector3 halfSize = size * 0.5f;
                if (Mathf.Abs(offset.x) <= halfSize.x && Mathf.Abs(offset.y) <= halfSize.y && Mathf.Abs(offset.z) <= halfSize.z)
                {
                    restrictions++;
                    if (reason.Length == 0) reason = $"Inside no spawn volume named {name}";
                }
            }
            for (int i = 0; i < killTriggerColliders.Count; i++)
            {
                Collider trigger = killTriggerColliders[i];
                if (trigger == null || !trigger.enabled)
                    continue;
                // ClosestPoint returns the point itself when it lies inside the collider, so an
                // offset under 0.01 units means the floor point is within the trigger.
                Vector3 offset = trigger.ClosestPoint(floorPosition) - floorPosition;
                if (offset.sqrMagnitude < 0.0001f)
                {
                    restrictions++;
                    if (reason.Length == 0) reason = $"Inside a kill trigger named {trigger.name}";
                }
            }
        }
        // Gives the end points of the capsule's inner segment. For example, height 3, radius 0.5
        // and center y 1.5 put the segment 0.5 to 2.5 above the floor, so with its radius the
        // capsule spans from the floor to 3 above it.
        float lowerY = floorPosition.y + boundsCapsule.center.y - (height * 0.5f - radius);
        float upperY = floorPosition.y + boundsCapsule.center.y + (height * 0.5f - radius);
        Vector3 capsuleStart = new(floorPosition.x, lowerY, floorPosition.z);
        Vector3 capsuleEnd = new(floorPosition.x, upperY, floorPosition.z);
        int overlapCount = Physics.OverlapCapsuleNonAlloc(capsuleStart, capsuleEnd, radius, placementOverlapColliders, obstructionLayerMask, QueryTriggerInteraction.Ignore);
        if (overlapCount > 0)
        {
            // Only the first overlap is named in the reason; each overlap adds one restriction in
            // total.
            Collider obstruction = placementOverlapColliders[0];
            restrictions++;
            if (reason.Length == 0) reason = $"Blocked by {obstruction.name} on layer {LayerMask.LayerToName(obstruction.gameObject.layer)}";
        }
        // This first pass only detects a tree; when clearing is allowed, a blocking tree adds no
        // restriction.
        bool treeBlocks = TreeBlocksPlacement(floorPosition, lowerY, upperY, radius, false, out Collider? treeCollider);
        if (treeBlocks && !clearTrees)
        {
            string treeName = treeCollider != null ? treeCollider.name : "Unknown tree";
            restrictions++;
            if (reason.Length == 0) reason = $"Blocked by tree {treeName}";
        }
        if (TooCloseToPlacement(floorPosition))
        {
            restrictions++;
            if (reason.Length == 0) reason = "Too close to another Rift placement";
        }
        // Trees are destroyed only when every other check passed, so a candidate that fails
        // elsewhere never costs a tree.
        if (treeBlocks && clearTrees && restrictions == 0)
            TreeBlocksPlacement(floorPosition, lowerY, upperY, radius, true, out _);
        position = floorPosition;
        return true;
    }

    /// <summary>
    /// Casts four level rays, along the positive and negative x and z axes, from the capsule center
    /// height, up to 12 units each. Diagonal walls closer than the radius are not tested.
    /// </summary>
    private bool TooCloseToWall(Vector3 position, float colliderCenterY, float radius)
    {
        Vector3 rayOrigin = position + Vector3.up * colliderCenterY;
        Vector3[] wallDirections = [Vector3.right, Vector3.left, Vector3.forward, Vector3.back];
        for (int i = 0; i < wallDirections.Length; i++)
        {
            if (HazardHelpers.FindClosestRaycastHit(rayOrigin, wallDirections[i], placementRaycastHits, RiftWallSearchDistance, wallLayerMask, QueryTriggerInteraction.Ignore, out RaycastHit wallHit) && wallHit.distance < radius)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A tree blocks when its bounds overlap the capsule segment in height and its closest point
    /// lies within the radius horizontally. For example, radius 0.5 and a closest point 0.3 by 0.4
    /// away gives 0.25, which equals 0.25 and blocks. In clearing mode it keeps looping to destroy
    /// each blocking tree; otherwise it returns at the first one.
    /// </summary>
    private bool TreeBlocksPlacement(Vector3 position, float lowerY, float upperY, float radius, bool clearTrees, out Collider? treeCollider)
    {
        treeCollider = null;
        bool found = false;
        for (int i = 0; i < treeColliders.Count; i++)
        {
            Collider treeCandidate = treeColliders[i];
            if (treeCandidate == null)
                continue;
            Bounds treeBounds = treeCandidate.bounds;
            if (treeBounds.max.y < lowerY || treeBounds.min.y > upperY)
                continue;
            // The probe point keeps the rift's x and z but takes the tree's center height, clamped
            // into the segment, so tall trunks are measured at a height the rift occupies.
            Vector3 closestPoint = treeCandidate.ClosestPoint(new Vector3(position.x, Mathf.Clamp(treeBounds.center.y, lowerY, upperY), position.z));
            Vector2 horizontal = new(closestPoint.x - position.x, closestPoint.z - position.z);
            if (horizontal.sqrMagnitude > radius * radius)
                continue;
            found = true;
            treeCollider = treeCandidate;
            if (!clearTrees)
                return true;
            if (RoundManager.Instance.DestroyTreeAtPosition(treeCandidate.transform.position, TreeDestroyRange))
                Log.Debug($"Cleared tree {treeCandidate.name} for Temporal Rift placement at {position}");
        }
        return found;
    }

    /// <summary>
    /// Compares squared distances with placements already accepted this round; for example, a 10
    /// unit minimum rejects any placement closer than 100 squared units.
    /// </summary>
    private bool TooCloseToPlacement(Vector3 position)
    {
        float minimumDistanceSquared = minimumDistanceBetweenRifts * minimumDistanceBetweenRifts;
        for (int i = 0; i < riftPlacements.Count; i++)
        {
            if ((riftPlacements[i].position - position).sqrMagnitude >= minimumDistanceSquared)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Chooses uniformly among slots with no linked rift. For example, with free slots at indices
    /// 1, 3 and 4 and a draw of 1, index 1 decrements the counter to 0 and is skipped, and index 3
    /// is spawned.
    /// </summary>
    private bool SpawnTemporalRift()
    {
        int freePlacements = 0;
        for (int i = 0; i < riftPlacements.Count; i++)
        {
            if (riftPlacements[i].rift == null)
                freePlacements++;
        }
        if (freePlacements == 0)
        {
            Log.Warn("No free Temporal Rift placement slots are available");
            return false;
        }
        int selectedPlacement = riftRandom.Next(freePlacements);
        for (int i = 0; i < riftPlacements.Count; i++)
        {
            RiftPlacement placement = riftPlacements[i];
            // Short-circuiting means the counter only decrements on free slots.
            if (placement.rift != null || selectedPlacement-- > 0)
                continue;
            // The slot is not marked taken here; that happens when TrackRift links the spawned
            // rift to its placement.
            GameObject spawnedRift = UnityEngine.Object.Instantiate(placement.prefab, placement.position, placement.rotation, RoundManager.Instance.mapPropsContainer.transform);
            return SpawnRiftNetworkObject(spawnedRift, placement);
        }
        return false;
    }

    /// <summary>
    /// Passes the slot's location and placement to the rift before the network spawn; an instance
    /// lacking the rift or network component is destroyed and reported as a failure.
    /// </summary>
    private bool SpawnRiftNetworkObject(GameObject spawnedRift, RiftPlacement placement)
    {
        TemporalRift? rift = spawnedRift.GetComponentInChildren<TemporalRift>();
        Unity.Netcode.NetworkObject? networkObject = spawnedRift.GetComponent<Unity.Netcode.NetworkObject>();
        if (rift == null || networkObject == null)
        {
            UnityEngine.Object.Destroy(spawnedRift);
            Log.Error("Temporal Rift prefab is missing its runtime components");
            return false;
        }
        rift.spawnLocation = placement.spawnLocation;
        rift.placement = placement;
        networkObject.Spawn(true);
        return true;
    }

    /// <summary>
    /// Ignores duplicate rifts and links the placement back to the rift, which takes the slot out
    /// of SpawnTemporalRift's free count.
    /// </summary>
    internal void TrackRift(TemporalRift rift)
    {
        if (!trackedRifts.Contains(rift))
            trackedRifts.Add(rift);
        if (rift.placement != null)
            rift.placement.rift = rift;
    }

    internal void RemoveRift(TemporalRift rift)
    {
        _ = trackedRifts.Remove(rift);
        // Clears the slot only if it still points at this rift, so a newer rift in the same slot
        // stays linked.
        if (rift.placement != null && rift.placement.rift == rift)
            rift.placement.rift = null;
    }

    /// <summary>
    /// Ignores players not under control and dead players; returns infinity when none are left.
    /// </summary>
    private float ClosestPlayerSqrDistance(Vector3 position)
    {
        float closest = float.PositiveInfinity;
        foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!player.isPlayerControlled || player.isPlayerDead)
                continue;
            float distance = (player.transform.position - position).sqrMagnitude;
            if (distance < closest)
                closest = distance;
        }
        return closest;
    }

    /// <summary>
    /// A spawned network object is closed through the rift; anything not yet spawned is simply
    /// destroyed.
    /// </summary>
    internal void DespawnTrackedRift(TemporalRift rift)
    {
        if (rift == null)
            return;
        Unity.Netcode.NetworkObject networkObject = rift.GetComponentInParent<Unity.Netcode.NetworkObject>();
        if (networkObject.IsSpawned)
            rift.CloseAndDespawn();
        else
            UnityEngine.Object.Destroy(rift.gameObject);
    }

    internal void Reset()
    {
        // Walks backwards so that if despawning removes the rift from trackedRifts, the rifts not
        // yet visited keep their indices.
        for (int i = trackedRifts.Count - 1; i >= 0; i--)
        {
            DespawnTrackedRift(trackedRifts[i]);
        }
        trackedRifts.Clear();
        riftPlacements.Clear();
        treeColliders.Clear();
        noSpawnVolumes.Clear();
        killTriggerColliders.Clear();
        instabilityLevel = 0f;
        // Zero timers let the director spawn or despawn on its first tick after a rebuild.
        nextRiftSpawnTime = 0f;
        nextRiftDespawnTime = 0f;
    }

    /// <summary>
    /// Writes nothing unless debug logging is on.
    /// </summary>
    private static void LogPlacement(TemporalRiftSpawnLocation spawnLocation, int slotIndex, int attempt, Vector3 position, string result)
    {
        if (!ConfigManager.DebugLogsEnabled.Value) return;
        Log.Debug($"Temporal Rift placement {spawnLocation.ToString().ToLowerInvariant()} slot {slotIndex} attempt {attempt} at {position}: {result}");
    }
}
