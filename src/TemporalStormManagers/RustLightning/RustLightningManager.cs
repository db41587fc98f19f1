/*
 * Places a ring of lightning bolts around the local player, builds their geometry on worker
 * threads and shows them according to temporal instability. BuildLightning derives a seed from the
 * map seed and starts GenerateLightningAsync. That method grows the bolt pool and snapshots
 * exclusion boxes from sky gear colliders on the main thread. It also picks foot points there
 * using ground raycasts and builds per-bolt settings. Geometry is then computed in parallel, and
 * the results are applied back on the main thread. SetTemporalInstabilityLevel and
 * SetTemporarySkyVisible store progress and visibility, then call ShowBolts, which does nothing
 * until a generation has finished. generationVersion lets CleanupGeneratedLightning or a newer
 * build discard results still in flight.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Animations;
using TemporalStormWeather.API;
using TemporalStormWeather.Utils;
using TemporalStormWeather.TemporalStormManagers.Runtime;

namespace TemporalStormWeather.TemporalStormManagers.RustLightning;

public class RustLightningManager : MonoBehaviour, ITemporalInstability
{
    internal PositionConstraint positionConstraint;
    internal RustLightningBolt boltPrefab;
    internal Material lightningMaterial;
    internal int boltCount;
    internal float minDistance;
    internal float maxDistance;
    internal float orbitJitterDegrees;
    internal float groundSearchHeight;
    internal float groundSearchDepth;
    internal float missingGroundY;
    internal float minInstability;
    internal float maxInstability;
    internal float nearHeightMultiplier;
    internal float farHeightMultiplier;
    internal float nearWidthMultiplier;
    internal float farWidthMultiplier;
    internal Color baseColor; internal Color emissionColor;
    internal float emissionIntensity;
    internal float edgeSoftness;
    internal float alpha;
    internal float minHeight; internal float maxHeight;
    internal int stackedSegmentCount;
    internal float width;
    internal int segmentResolution;
    internal float targetAngleMin; internal float targetAngleMax;
    internal int branchCount;
    internal float branchLengthMultiplier;
    internal float branchWidthMultiplier;
    internal float branchAlphaMultiplier;
    internal float branchVisibilityLead;
    internal float branchContinuationChance;
    internal int branchContinuationDepth;
    internal float branchContinuationScale;
    internal float branchAngleMin;
    internal float branchAngleMax;
    internal int branchGenerations;
    /// <summary>
    /// Kept between calls so ShowBolts can apply the last instability progress once generation
    /// finishes later.
    /// </summary>
    internal float latestVisibilityProgress;
    /// <summary>
    /// Incremented by every generation start and every cleanup. A finishing generation applies its
    /// results only if its captured version is still current.
    /// </summary>
    internal int generationVersion;
    internal bool hasSpawnPoints;
    /// <summary>
    /// Blocks non-forced rebuilds until CleanupGeneratedLightning clears it.
    /// </summary>
    internal bool generatedThisRound;
    internal bool generationInProgress;
    internal bool meshVisibilityEnabled;
    internal static bool temporarySkyVisible;
    /// <summary>
    /// Shared by all instances and walked by SetTemporarySkyVisible. Destroyed entries compare
    /// equal to null and are skipped.
    /// </summary>
    internal static readonly HashSet<RustLightningManager> managers = new();

    /// <summary>
    /// Does nothing without a player camera, and binding is skipped when no position constraint is
    /// assigned.
    /// </summary>
    internal void BindToCamera()
    {
        Camera playerCamera = Utility.PlayerCamera();
        if (playerCamera == null)
        {
            return;
        }

        if (positionConstraint != null)
        {
            Utility.BindPositionConstraint(positionConstraint,
                playerCamera.transform);
        }
    }

    public void SetTemporalInstabilityLevel(
        float temporalInstabilityLevel)
    {
        // The bounds are ordered first, so a configuration with min above max still produces the
        // same range.
        float start = Mathf.Min(minInstability,
            maxInstability);
        float end = Mathf.Max(minInstability,
            maxInstability);
        latestVisibilityProgress =
            Utility.InstabilityProgress(
                temporalInstabilityLevel, start, end);
        ShowBolts();
    }

    /// <summary>
    /// The flag is stored for every manager, and ShowBolts applies it immediately to those that
    /// already have generated bolts.
    /// </summary>
    internal static void SetTemporarySkyVisible(bool visible)
    {
        temporarySkyVisible = visible;
        foreach (RustLightningManager manager in managers)
        {
            if (manager == null)
            {
                continue;
            }

            manager.meshVisibilityEnabled = visible;
            manager.ShowBolts();
        }
    }

    /// <summary>
    /// Bumping the version makes any running generation drop its results. The pooled bolt objects
    /// are kept and deactivated rather than destroyed.
    /// </summary>
    internal void CleanupGeneratedLightning()
    {
        generationVersion++;
        generationInProgress = false;
        generatedThisRound = false;
        hasSpawnPoints = false;
        for (int i = 0; i < activeBoltSlots.Count; i++)
        {
            activeBoltSlots[i] = false;
        }

        for (int i = 0; i < bolts.Count; i++)
        {
            RustLightningBolt bolt = bolts[i];
            bolt.ClearGeneratedData();
            bolt.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// force skips both the in-progress and already-generated guards. A forced build during a
    /// running one starts a newer version, so the older results are discarded. The same map seed
    /// always yields the same angles, radii and bolt seeds.
    /// </summary>
    internal void BuildLightning(bool force)
    {
        if (boltPrefab == null)
        {
            return;
        }

        if (generationInProgress && !force)
        {
            return;
        }

        if (generatedThisRound && !force)
        {
            return;
        }

        int rustLightningSeed =
            StartOfRound.Instance.randomMapSeed + 69;
        GenerateLightningAsync(rustLightningSeed);
    }

    /// <summary>
    /// Reused raycast buffer; hits beyond 16 are dropped by RaycastNonAlloc.
    /// </summary>
    private readonly RaycastHit[] groundHits =
        new RaycastHit[16];
    internal readonly List<RustLightningBolt> bolts = new();
    /// <summary>
    /// Kept the same length as bolts because both lists are appended together. ShowBolts only
    /// displays slots marked true.
    /// </summary>
    private readonly List<bool> activeBoltSlots = new();
    private readonly List<BoxCollider> gearExclusionColliders =
        new List<BoxCollider>();

    /// <summary>
    /// Holds everything a worker thread needs, so scene queries such as raycasts and transform
    /// reads happen on the main thread before the parallel step.
    /// </summary>
    private struct BoltPlacementInput
    {
        public int Seed;
        public Vector3 Position;
        public RustLightningBoltSettings Settings;
    }

    private struct BoltPlacementResult
    {
        public Vector3 Position;
        public RustLightningBoltSettings Settings;
        public RustLightningBoltGeneratedData GeneratedData;
    }

    private async void GenerateLightningAsync(
        int rustLightningSeed)
    {
        int version = ++generationVersion;
        generationInProgress = true;
        generatedThisRound = true;
        hasSpawnPoints = false;
        // Existing meshes are hidden while new data is being computed.
        for (int i = 0; i < bolts.Count; i++)
        {
            bolts[i].SetMeshVisible(false);
        }

        int activeBoltCount = Mathf.Max(0, boltCount);
        GameNetcodeStuff.PlayerControllerB player =
            GameNetworkManager.Instance.localPlayerController;
        // With no local player or a bolt count of zero, everything is reset and generation stops.
        // generatedThisRound stays true, so a later non-forced BuildLightning will not retry.
        if (player == null || activeBoltCount <= 0)
        {
            for (int i = 0; i < bolts.Count; i++)
            {
                bolts[i].SetControlledProgress(
                    0f);
                bolts[i].SetMeshVisible(false);
            }

            generationInProgress = false;
            return;
        }

        // The pool only grows. New bolts start inactive with an inactive slot.
        for (; bolts.Count < activeBoltCount;)
        {
            RustLightningBolt bolt = Instantiate(boltPrefab,
                transform);
            bolt.Initialise();
            bolt.gameObject.name =
                $"{Plugin.PLUGIN_GUID}.OuterOrbitLightning.{bolts.Count}";
            bolt.gameObject.hideFlags = HideFlags.None;
            bolt.gameObject.SetActive(false);
            bolts.Add(bolt);
            activeBoltSlots.Add(false);
        }

        gearExclusionColliders.Clear();
        // The blocking colliders are converted to exclusion box snapshots here, so the workers
        // never touch the colliders.
        SkyGearState.RebuildActiveLightningBlockers(
            gearExclusionColliders);
        RustLightningExclusionBox[] exclusionBoxes =
            new RustLightningExclusionBox[
                gearExclusionColliders.Count];
        for (int i = 0; i < gearExclusionColliders.Count; i++)
        {
            exclusionBoxes[i] =
                RustLightningExclusionBox.FromCollider(
                    gearExclusionColliders[i]);
        }

        // The distance bounds are ordered and the minimum is clamped to zero. For example, min 50
        // and max 30 become 30..50.
        float positionMinDistance =
            Mathf.Max(0f, Mathf.Min(minDistance,
                maxDistance));
        float positionMaxDistance =
            Mathf.Max(positionMinDistance,
                Mathf.Max(minDistance, maxDistance));
        Vector3 center = player.transform.position;

        System.Random orbitRng =
            new(rustLightningSeed);
        float baseOrbitAngle = Utility.RandomRange(
            orbitRng, 0f, 360f);
        // Bolts are spread evenly around the ring before jitter is added. For example, 4 bolts sit
        // 90° apart from a random base angle.
        float spacingDegrees =
            360f / activeBoltCount;
        BoltPlacementInput[] generationInputs =
            new BoltPlacementInput[activeBoltCount];
        BoltPlacementResult[] results =
            new BoltPlacementResult[activeBoltCount];
        for (int i = 0; i < activeBoltCount; i++)
        {
            float baseAngle = baseOrbitAngle +
                spacingDegrees * i;
            float radians =
                (baseAngle + Utility.RandomRange(orbitRng,
                    -orbitJitterDegrees,
                    orbitJitterDegrees)) *
                Mathf.Deg2Rad;
            double minSquared = positionMinDistance *
                positionMinDistance;
            double maxSquared = positionMaxDistance *
                positionMaxDistance;
            // Picking uniformly between the squared radii spreads bolts evenly by area across the
            // ring. For example, min 10, max 20 and a draw of 0.5 give √250 ≈ 15.81 instead of 15.
            float radius = Mathf.Sqrt((float)(
                minSquared + orbitRng.NextDouble() *
                    (maxSquared - minSquared)));

            Vector3 desiredFootPoint = center +
                new Vector3(
                    Mathf.Cos(radians) * radius,
                    0f,
                    Mathf.Sin(radians) * radius);
            // The ray starts groundSearchHeight above the desired point and reaches
            // groundSearchDepth below it, so it can find ground that is higher or lower than the
            // player.
            Vector3 rayStart = desiredFootPoint +
                Vector3.up *
                    Mathf.Max(0f, groundSearchHeight);
            float rayDistance =
                Mathf.Max(0f, groundSearchHeight) +
                Mathf.Max(0f, groundSearchDepth);
            if (StartOfRound.Instance != null)
            {
                int groundHitCount = Physics.RaycastNonAlloc(
                    rayStart,
                    Vector3.down,
                    groundHits,
                    rayDistance,
                    StartOfRound.Instance
                        .collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore);
                // Raycast hits come back unordered, so the nearest one, which is the highest
                // surface under the ray start, becomes the foot point.
                if (groundHitCount > 0)
                {
                    int closest = 0;
                    float closestDistance =
                        groundHits[0].distance;
                    for (int hitIndex = 1;
                         hitIndex < groundHitCount &&
                         hitIndex < groundHits.Length;
                         hitIndex++)
                    {
                        RaycastHit candidate =
                            groundHits[hitIndex];
                        if (candidate.distance <
                            closestDistance)
                        {
                            closest = hitIndex;
                            closestDistance =
                                candidate.distance;
                        }
                    }

                    desiredFootPoint = groundHits[closest].point;
                }
                else
                {
                    // When no ground is found, the X and Z positions are kept and the height falls
                    // back to missingGroundY.
                    desiredFootPoint.y = missingGroundY;
                }
            }
            else
            {
                desiredFootPoint.y = missingGroundY;
            }

            // For example, a radius of 15.81 between 10 and 20 gives 0.58, so height and width lie
            // 58% of the way from their near multipliers to their far ones.
            float normalizedDistance =
                Mathf.InverseLerp(positionMinDistance,
                    positionMaxDistance, radius);
            float heightMultiplier =
                Mathf.Lerp(nearHeightMultiplier,
                    farHeightMultiplier,
                    normalizedDistance);
            float widthMultiplier =
                Mathf.Lerp(nearWidthMultiplier,
                    farWidthMultiplier,
                    normalizedDistance);
            // Drawn from the same generator after the angle jitter and radius. Changing how many
            // values any bolt draws would shift the layout of every later bolt.
            int boltSeed = orbitRng.Next(1, int.MaxValue);
            RustLightningBoltSettings settings = new()
            {
                LightningMaterial = lightningMaterial,
                BaseColor = baseColor,
                EmissionColor = emissionColor,
                EmissionIntensity = emissionIntensity,
                EdgeSoftness = edgeSoftness,
                MinHeight = minHeight * heightMultiplier,
                MaxHeight = maxHeight * heightMultiplier,
                StackedSegmentCount =
                    stackedSegmentCount,
                Width = width * widthMultiplier,
                SegmentResolution =
                    segmentResolution,
                TargetAngleMin = targetAngleMin,
                TargetAngleMax = targetAngleMax,
                BranchCount = branchCount,
                BranchLengthMultiplier =
                    branchLengthMultiplier,
                BranchWidthMultiplier =
                    branchWidthMultiplier,
                BranchAlphaMultiplier =
                    branchAlphaMultiplier,
                BranchVisibilityLead =
                    branchVisibilityLead,
                BranchContinuationChance =
                    branchContinuationChance,
                BranchContinuationDepth =
                    branchContinuationDepth,
                BranchContinuationScale =
                    branchContinuationScale,
                BranchAngleMin = branchAngleMin,
                BranchAngleMax = branchAngleMax,
                BranchGenerations = branchGenerations,
                Alpha = alpha
            };
            generationInputs[i] = new BoltPlacementInput
            {
                Seed = boltSeed,
                Position = desiredFootPoint,
                Settings = settings
            };
        }

        // Task.Run moves Parallel.For off the main thread. Each worker writes only its own results
        // slot, and the exclusion box array is only read.
        await Task.Run(() =>
            Parallel.For(0, generationInputs.Length,
                i =>
                {
                    BoltPlacementInput input =
                        generationInputs[i];
                    results[i] = new BoltPlacementResult
                    {
                        Position = input.Position,
                        Settings = input.Settings,
                        GeneratedData =
                            RustLightningBolt.GenerateData(
                                input.Seed, input.Settings,
                                input.Position,
                                exclusionBoxes)
                    };
                }));

        // Stops if the component was destroyed during the await or if a cleanup or newer build
        // changed the version.
        if (this == null || version != generationVersion)
        {
            return;
        }

        for (int i = 0; i < activeBoltCount; i++)
        {
            RustLightningBolt bolt = bolts[i];
            BoltPlacementResult result = results[i];
            activeBoltSlots[i] = true;
            bolt.gameObject.SetActive(true);
            bolt.ApplyGeneratedData(result.Position,
                result.Settings, result.GeneratedData);
        }

        // Pooled bolts beyond the current count are marked inactive and hidden.
        for (int i = activeBoltCount; i < bolts.Count; i++)
        {
            activeBoltSlots[i] = false;
            bolts[i].SetControlledProgress(0f);
            bolts[i].SetMeshVisible(false);
        }

        generationInProgress = false;
        hasSpawnPoints = true;
        ShowBolts();
    }

    /// <summary>
    /// Only bolts within both boltCount and the pool size are updated. A bolt is hidden when its
    /// slot is inactive or progress is zero or below. Material settings are reapplied on every
    /// call, so colour and alpha changes appear without regenerating.
    /// </summary>
    internal void ShowBolts()
    {
        if (!hasSpawnPoints)
        {
            return;
        }

        int activeCount = Mathf.Min(
            Mathf.Max(0, boltCount), bolts.Count);
        for (int i = 0; i < activeCount; i++)
        {
            RustLightningBolt bolt = bolts[i];
            if (bolt == null)
            {
                continue;
            }

            if (!activeBoltSlots[i] ||
                latestVisibilityProgress <= 0f)
            {
                bolt.SetControlledProgress(0f);
                bolt.SetMeshVisible(false);
                continue;
            }

            if (!bolt.gameObject.activeSelf)
            {
                bolt.gameObject.SetActive(true);
            }

            bolt.UpdateMaterialSettings(baseColor,
                emissionColor, emissionIntensity,
                edgeSoftness, alpha);
            bolt.SetControlledProgress(
                latestVisibilityProgress);
            // Meshes show only after SetTemporarySkyVisible(true) has been called. Progress is
            // still applied while they are hidden.
            bolt.SetMeshVisible(meshVisibilityEnabled);
        }
    }
}
