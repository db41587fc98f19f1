/*
 * Drives the effects of a roar during the storm: a timed barrage of lightning bolts along a curved
 * route across the outdoor map, server-side hazards (berserk turrets, exploding landmines, a
 * disconnected apparatus, ship lights off, enemy stuns and transformations), and client-side
 * effects (cracked steam valves, stuns, fear, a time-of-day rewind, flickering lights and a lost
 * map signal). StartLightning must succeed before PlayLightning can fire. It caches the
 * stormy-weather prefabs, picks the farthest pair of outside AI nodes, sizes the bolt count and
 * prewarms pooled audio sources and impact particles. StopLightning destroys that pool and resets
 * the shared state. FindRoarTargets snapshots hazards into static arrays, which the server and
 * client coroutines walk one item of each kind per frame. Time-rush state is set through
 * RunImmediateClientEffects, advanced by UpdateTimeRush and cleared by StopTimeRush.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DigitalRuby.ThunderAndLightning;
using GameNetcodeStuff;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace TemporalStormWeather.TemporalStormManagers.Helpers;

/// <summary>
/// Contains roar helpers needed by the Temporal Storm.
/// </summary>
internal static class ThunderlordRoarHelpers
{
    /// <summary>
    /// Stun length passed to SetEnemyStunned by both the server and client enemy loops.
    /// </summary>
    private const float EnemyStunSeconds = 8f;
    /// <summary>
    /// How long, in real seconds, the map screen shows its lost-signal UI.
    /// </summary>
    private const float LostSignalSeconds = 12f;
    /// <summary>
    /// Time-rush intensity rises linearly from 0 to 1 over this many seconds, then falls back to 0
    /// at TimeRushDurationSeconds.
    /// </summary>
    private const float TimeRushAccelerationSeconds = 0.5f;
    private const float TimeRushDurationSeconds = 6f;
    /// <summary>
    /// The displayed rewind target is redrawn this many times per second, so it jumps every 0.25 s.
    /// </summary>
    private const int TimeRushSamplesPerSecond = 4;
    /// <summary>
    /// The curve's control point sits this fraction of the route's horizontal length to one side of
    /// the route midpoint.
    /// </summary>
    private const float ArcOffsetMultiplier = 0.7f;
    /// <summary>
    /// Bolt strike times are spread evenly from 0 to this many seconds after the barrage starts.
    /// </summary>
    private const float BarrageSeconds = 4f;
    /// <summary>
    /// Each bolt starts this high above its strike point, offset horizontally by up to
    /// BoltSourceRadius.
    /// </summary>
    private const float BoltSourceHeight = 160f;
    private const float BoltSourceRadius = 64f;
    /// <summary>
    /// Upper bound of each bolt's duration range, and also the real-time wait after the last bolt
    /// before bolts are destroyed.
    /// </summary>
    private const float BoltMaximumDuration = 1.2f;
    /// <summary>
    /// Bolt count is floor(distance / 8) × 2, capped at 300. For example, 100 units gives
    /// floor(12.5) × 2 = 24 bolts, and 1200 units or more gives 300.
    /// </summary>
    private const float BoltDistanceStep = 8f;
    private const int BoltsPerDistanceStep = 2;
    private const int MaximumBoltCount = 300;
    /// <summary>
    /// Pool sizes created up front. GetThunderAudioSource and GetImpactParticle grow the pools when
    /// every entry is busy.
    /// </summary>
    private const int PrewarmedAudioSourceCount = 12;
    private const int PrewarmedImpactParticleCount = 12;
    private static readonly int TimeOfDayHash = Animator.StringToHash("timeOfDay");
    /// <summary>
    /// Cached yield instructions, reused by every flicker run; these waits use scaled time.
    /// </summary>
    private static readonly WaitForSeconds flickerRestoreDelay = new WaitForSeconds(0.3f);
    private static readonly WaitForSeconds flickerPassGap = new WaitForSeconds(0.05f);
    private static readonly int FlickerHash = Animator.StringToHash("Flicker");
    /// <summary>
    /// Bolt instances from the current barrage, destroyed together by DestroyLightningBolts.
    /// </summary>
    private static readonly List<LightningBoltPrefabScript> lightningBolts = [];
    private static readonly List<AudioSource> thunderAudioSources = [];
    private static readonly List<ParticleSystem> impactParticles = [];
    /// <summary>
    /// Only helmet lights that were on when flickering began, so the restore step re-enables just
    /// these.
    /// </summary>
    private static readonly List<Light> flickeringHelmetLights = [];
    /// <summary>
    /// Flashlights found when flickering starts; their interference level is reset in
    /// StopFlickerPoweredLights.
    /// </summary>
    private static FlashlightItem[] flickeringFlashlights = Array.Empty<FlashlightItem>();
    private static StormyWeather? stormyWeather;
    private static Transform? thunderlordParent;
    private static AudioClip[] roarThunderClips = Array.Empty<AudioClip>();
    private static LightningBoltPrefabScript? vanillaTargetedThunder;
    private static Turret[] turrets = Array.Empty<Turret>();
    private static Landmine[] landmines = Array.Empty<Landmine>();
    private static SteamValveHazard[] steamValves = Array.Empty<SteamValveHazard>();
    private static LungProp[] apparatuses = Array.Empty<LungProp>();
    /// <summary>
    /// Limits apparatus removal to one per FindRoarTargets or StopLightning cycle.
    /// </summary>
    private static bool apparatusRemoved;
    /// <summary>
    /// Endpoints of the horizontally farthest pair of outside AI nodes, the base route for every
    /// barrage.
    /// </summary>
    private static Vector3 pointA;
    private static Vector3 pointB;
    private static int boltCount;
    /// <summary>
    /// Cycles 0 to 3, rotating each successive barrage's route by another 90 degrees about the
    /// route midpoint.
    /// </summary>
    private static int roarRouteIndex;
    /// <summary>
    /// True only after StartLightning found a usable node pair and at least one bolt; PlayLightning
    /// does nothing while false.
    /// </summary>
    private static bool lightningPathAvailable;
    /// <summary>
    /// Real-time end of the lost-signal display; 0 means it is not shown.
    /// </summary>
    private static float lostSignalEndTime;
    /// <summary>
    /// Read by other classes: active while the rewind is running, finishing once
    /// TimeRushDurationSeconds have elapsed. Only StopTimeRush clears them.
    /// </summary>
    internal static bool timeRushActive;
    internal static bool timeRushFinishing;
    private static double timeRushStartNetworkTime;
    private static float timeRushStartGlobalTime;
    private static float timeRushStartNormalisedTime;
    private static float timeRushMinimumNormalisedTime;
    private static float timeRushGlobalTimeSpeedMultiplier;
    /// <summary>
    /// Starts at -1 so the first UpdateTimeRush draws a sample for index 0.
    /// </summary>
    private static int timeRushSampleIndex = -1;
    private static float timeRushSampledNormalisedTime;
    /// <summary>
    /// Seeded per rush so the sequence of rewind samples repeats for the same map seed.
    /// </summary>
    private static Random? timeRushRandom;

    /// <summary>
    /// The clips and parent are replaced on every call. The path search and pool prewarm run only
    /// while no path is available, so repeated calls reuse the first result until StopLightning.
    /// Each early return leaves lightningPathAvailable false.
    /// </summary>
    internal static void StartLightning(AudioClip[] thunderClips, Transform parent)
    {
        roarThunderClips = thunderClips;
        thunderlordParent = parent;

        if (lightningPathAvailable)
            return;

        // Includes inactive objects, so the weather component is found even when that weather is
        // not running.
        stormyWeather = UnityEngine.Object.FindFirstObjectByType<StormyWeather>(FindObjectsInactive.Include);

        if (stormyWeather == null || stormyWeather.targetedThunder == null || stormyWeather.targetedStrikeAudio == null || stormyWeather.explosionEffectParticle == null)
        {
            // Each missing piece is logged separately, so one warning can show which prefab was
            // absent.
            Log.Warn($"targetedThunder missing: {stormyWeather == null || stormyWeather.targetedThunder == null}");
            Log.Warn($"targetedStrikeAudio missing: {stormyWeather == null || stormyWeather.targetedStrikeAudio == null}");
            Log.Warn($"explosionEffectParticle missing: {stormyWeather == null || stormyWeather.explosionEffectParticle == null}");
            return;
        }

        vanillaTargetedThunder = stormyWeather.targetedThunder;

        GameObject[] outsideAINodes = RoundManager.Instance.outsideAINodes;

        if (outsideAINodes == null || outsideAINodes.Length < 2)
        {
            Log.Warn("Found fewer than two outside AI nodes");
            return;
        }

        // Starts below zero so the first valid pair is always taken. A coincident pair then yields
        // 0 and is rejected after the loop.
        float maximumDistanceSquared = -1f;

        // Checks every unordered pair once, skipping null nodes. The comparison uses squared
        // horizontal distance only, so height differences are ignored and no square root is taken
        // inside the loop. The strict comparison keeps the first pair found on ties.
        for (int firstIndex = 0; firstIndex < outsideAINodes.Length - 1; firstIndex++)
        {
            GameObject firstNode = outsideAINodes[firstIndex];

            if (firstNode == null) continue;

            Vector3 firstPosition = firstNode.transform.position;

            for (int secondIndex = firstIndex + 1; secondIndex < outsideAINodes.Length; secondIndex++)
            {
                GameObject secondNode = outsideAINodes[secondIndex];

                if (secondNode == null) continue;

                Vector3 distance = secondNode.transform.position - firstPosition;
                float distanceSquared = distance.x * distance.x + distance.z * distance.z;

                if (distanceSquared <= maximumDistanceSquared) continue;

                maximumDistanceSquared = distanceSquared;
                pointA = firstPosition;
                pointB = secondNode.transform.position;
            }
        }

        // Still 0 or below when every node is null, or when all usable pairs share the same
        // horizontal position.
        if (maximumDistanceSquared <= 0f)
        {
            Log.Warn("Found no usable outside AI node pair");
            return;
        }

        float maximumDistance = Mathf.Sqrt(maximumDistanceSquared);

        boltCount = Mathf.Min(Mathf.FloorToInt(maximumDistance / BoltDistanceStep) * BoltsPerDistanceStep, MaximumBoltCount);
        // A route shorter than 8 units gives 0 bolts and leaves the path unavailable.
        lightningPathAvailable = boltCount > 0;

        if (!lightningPathAvailable)
        {
            Log.Warn("Outside AI nodes are too close for lightning");
            return;
        }

        // The pools are filled only on the call that first makes the path available; StopLightning
        // empties them again.
        for (int audioIndex = 0; audioIndex < PrewarmedAudioSourceCount; audioIndex++)
            thunderAudioSources.Add(CreateThunderAudioSource());

        for (int particleIndex = 0; particleIndex < PrewarmedImpactParticleCount; particleIndex++)
            impactParticles.Add(CreateImpactParticle());

        Log.Debug($"Lightning path is {maximumDistance:0.##} units with {boltCount} bolts");
    }

    /// <summary>
    /// Turrets, landmines and apparatuses are gathered only on the server, and steam valves only on
    /// clients; a host gets all four. Inactive objects are excluded. The apparatus flag is reset so
    /// a new snapshot allows one more removal.
    /// </summary>
    internal static void FindRoarTargets()
    {
        NetworkManager networkManager = NetworkManager.Singleton;

        turrets = networkManager.IsServer ? UnityEngine.Object.FindObjectsByType<Turret>(FindObjectsInactive.Exclude, FindObjectsSortMode.None) : Array.Empty<Turret>();
        landmines = networkManager.IsServer ? UnityEngine.Object.FindObjectsByType<Landmine>(FindObjectsInactive.Exclude, FindObjectsSortMode.None) : Array.Empty<Landmine>();
        steamValves = networkManager.IsClient ? UnityEngine.Object.FindObjectsByType<SteamValveHazard>(FindObjectsInactive.Exclude, FindObjectsSortMode.None) : Array.Empty<SteamValveHazard>();
        apparatuses = networkManager.IsServer ? UnityEngine.Object.FindObjectsByType<LungProp>(FindObjectsInactive.Exclude, FindObjectsSortMode.None) : Array.Empty<LungProp>();
        apparatusRemoved = false;

        Log.Debug($"Found {turrets.Length} turrets, {landmines.Length} landmines and {steamValves.Length} steam valves");
    }

    /// <summary>
    /// Destroys the bolts and every pooled audio and particle object, then resets all lightning and
    /// target state so the next StartLightning rebuilds from scratch. The null checks use Unity's
    /// overloaded equality, which also skips objects already destroyed. Time-rush and flicker state
    /// are left to their own Stop methods.
    /// </summary>
    internal static void StopLightning()
    {
        DestroyLightningBolts();

        for (int index = 0; index < thunderAudioSources.Count; index++)
        {
            AudioSource? thunderAudioSource = thunderAudioSources[index];

            if (thunderAudioSource != null)
                UnityEngine.Object.Destroy(thunderAudioSource.gameObject);
        }

        for (int index = 0; index < impactParticles.Count; index++)
        {
            ParticleSystem? impactParticle = impactParticles[index];

            if (impactParticle != null)
                UnityEngine.Object.Destroy(impactParticle.gameObject);
        }

        stormyWeather = null;
        thunderlordParent = null;
        vanillaTargetedThunder = null;
        thunderAudioSources.Clear();
        impactParticles.Clear();
        roarThunderClips = Array.Empty<AudioClip>();
        turrets = Array.Empty<Turret>();
        landmines = Array.Empty<Landmine>();
        steamValves = Array.Empty<SteamValveHazard>();
        apparatuses = Array.Empty<LungProp>();
        apparatusRemoved = false;
        pointA = default;
        pointB = default;
        boltCount = 0;
        roarRouteIndex = 0;
        lightningPathAvailable = false;
    }

    /// <summary>
    /// Coroutine that fires one barrage of boltCount bolts along a quadratic curve over
    /// BarrageSeconds, with a pooled impact particle, thunder audio and screen shake at each
    /// strike. The bolts are destroyed after a final real-time wait. It exits at once without a
    /// cached thunder prefab or an available path.
    /// </summary>
    internal static IEnumerator PlayLightning()
    {
        LightningBoltPrefabScript? targetedThunder = vanillaTargetedThunder;

        if (targetedThunder == null || !lightningPathAvailable)
            yield break;

        // Removes any bolts still left from an earlier barrage before this one starts adding its
        // own.
        DestroyLightningBolts();

        Log.Debug($"Thunderlord roar is firing {boltCount} lightning bolts");

        LightningPaletteColors lightningColors = ConfigManager.LightningColors;
        // Seeded from the map seed, so the side flip, jitter, source offsets and clip choices
        // repeat for the same seed.
        Random random = new(StartOfRound.Instance.randomMapSeed + 696969);
        Vector3 center = Vector3.Lerp(pointA, pointB, 0.5f);
        // Rotation of 0, 90, 180 or 270 degrees about the vertical axis through the route
        // midpoint; the index then advances and wraps after four barrages.
        Quaternion orientation = Quaternion.AngleAxis(90f * roarRouteIndex, Vector3.up);
        Vector3 routePointA = center + orientation * (pointA - center);
        Vector3 routePointB = center + orientation * (pointB - center);
        roarRouteIndex = (roarRouteIndex + 1) % 4;

        Vector3 direction = routePointB - routePointA;
        // Perpendicular to the route in the XZ plane, since (x, z) becomes (-z, x). Its magnitude
        // is the route's horizontal length, which is kept before normalising.
        Vector3 sideways = new(-direction.z, 0f, direction.x);
        float length = sideways.magnitude;

        // Guards against division by zero when both route points share a horizontal position.
        if (length > 0f) sideways /= length;
        if (random.Next(0, 2) == 0) sideways = -sideways;

        // Control point of the quadratic Bezier curve: the route midpoint pushed 0.7 × length to
        // the randomly chosen side.
        Vector3 controlPoint = Vector3.Lerp(routePointA, routePointB, 0.5f) + ArcOffsetMultiplier * length * sideways;

        // For example, 24 bolts gives 4 / 23 ≈ 0.174 s between strikes. A single bolt strikes
        // immediately.
        float strikeInterval = boltCount > 1 ? BarrageSeconds / (boltCount - 1) : 0f;
        // Unscaled time keeps the barrage pace independent of Time.timeScale.
        float barrageStartTime = Time.unscaledTime;
        // Lateral jitter reaches up to half the route length either side. Forward jitter reaches
        // up to 45% of length / (boltCount - 1), the straight-line spacing between consecutive
        // bolts.
        float maximumLateralOffset = length * 0.5f;
        float maximumForwardOffset = boltCount > 1 ? length / (boltCount - 1) * 0.45f : 0f;

        for (int boltIndex = 0; boltIndex < boltCount; boltIndex++)
        {
            // Each strike time is measured from the barrage start, so a long frame does not delay
            // later bolts. When several strike times have passed, the bolts fire in the same frame
            // without yielding.
            float strikeTime = barrageStartTime + strikeInterval * boltIndex;

            while (Time.unscaledTime < strikeTime)
                yield return null;

            // Curve parameter t running from 0 at the first bolt to 1 at the last.
            float normalisedIndex = boltCount > 1 ? boltIndex / (float)(boltCount - 1) : 0f;
            // Evaluates the quadratic Bezier curve by nested interpolation. At t = 0.5 it gives
            // 0.25 × A + 0.5 × control + 0.25 × B.
            Vector3 firstCurvePoint = Vector3.Lerp(routePointA, controlPoint, normalisedIndex);
            Vector3 secondCurvePoint = Vector3.Lerp(controlPoint, routePointB, normalisedIndex);
            Vector3 strikePosition = Vector3.Lerp(firstCurvePoint, secondCurvePoint, normalisedIndex);
            // Interpolating the two control-polygon edges gives the curve's direction at t, half
            // its derivative.
            Vector3 tangent = Vector3.Lerp(controlPoint - routePointA, routePointB - controlPoint, normalisedIndex);

            // Flattened so the lateral and forward jitter stay horizontal.
            tangent.y = 0f;
            tangent.Normalize();

            Vector3 lateral = new(-tangent.z, 0f, tangent.x);
            float lateralOffset = ((float)random.NextDouble() * 2f - 1f) * maximumLateralOffset;
            float forwardOffset = ((float)random.NextDouble() * 2f - 1f) * maximumForwardOffset;
            strikePosition += lateral * lateralOffset + tangent * forwardOffset;

            // Polar sampling with a uniformly random radius, which places sources more densely
            // near the centre of the 64-unit disc.
            double angle = random.NextDouble() * Math.PI * 2d;
            float radius = (float)random.NextDouble() * BoltSourceRadius;
            Vector3 sourceOffset = new(
                Mathf.Cos((float)angle) * radius,
                BoltSourceHeight,
                Mathf.Sin((float)angle) * radius
            );

            // Uses the player camera when one is found, otherwise the camera set on the vanilla
            // prefab.
            Camera? camera = Utility.PlayerCamera();
            // Each bolt is a fresh clone of the vanilla prefab, tracked in lightningBolts so it
            // can be destroyed later.
            LightningBoltPrefabScript lightning = UnityEngine.Object.Instantiate(targetedThunder);

            lightning.gameObject.name = $"{Plugin.PLUGIN_GUID}.ThunderlordRoarLightning";
            lightning.enabled = true;
            lightning.MultiThreaded = true;
            lightning.MainTrunkTintColor = lightningColors.RoarCoreColor;
            lightning.LightningTintColor = lightningColors.RoarBoltColor;
            lightning.GlowTintColor = lightningColors.RoarGlowColor;
            lightning.GlowWidthMultiplier = 2.5f;
            lightning.DurationRange = new RangeOfFloats { Minimum = 0.6f, Maximum = BoltMaximumDuration };
            lightning.TrunkWidthRange = new RangeOfFloats { Minimum = 0.08f, Maximum = 0.16f };
            lightning.Generations = 8;
            lightning.LightParameters.LightColor = lightningColors.RoarLightColor;
            lightning.MaximumLightsPerBatch = 1;
            lightning.Camera = camera != null ? camera : targetedThunder.Camera;
            lightning.Source.transform.position = strikePosition + sourceOffset;
            lightning.Destination.transform.position = strikePosition;
            lightning.AutomaticModeSeconds = 0.2f;
            // Generates the bolt at once rather than waiting for the automatic-mode timer.
            lightning.CreateLightningBoltsNow();
            lightningBolts.Add(lightning);

            // Reuses a pooled particle that is no longer alive, or creates one.
            ParticleSystem impactParticle = GetImpactParticle();

            impactParticle.transform.position = strikePosition + Vector3.up * 0.25f;
            impactParticle.Play();

            AudioSource thunderAudioSource = GetThunderAudioSource();

            thunderAudioSource.transform.position = strikePosition + Vector3.up * 0.5f;
            // Clip picked from the seeded random; null when there are no clips, in which case the
            // walkie-talkie transmission in PlayThunderEffects is skipped.
            AudioClip? thunderClip = roarThunderClips.Length == 0 ? null : roarThunderClips[random.Next(roarThunderClips.Length)];
            PlayThunderEffects(strikePosition, thunderAudioSource, thunderClip);
        }

        // Real-time wait so the last bolts can finish their longest duration before every bolt is
        // destroyed.
        yield return new WaitForSecondsRealtime(BoltMaximumDuration);
        DestroyLightningBolts();
    }

    /// <summary>
    /// Runs on the server in the roar frame. It disconnects at most one docked apparatus and
    /// switches off the ship lights if they are on. It returns whether an apparatus was removed,
    /// and outputs its network reference for clients, or the default reference when none was
    /// removed.
    /// </summary>
    internal static bool RunImmediateServerEffects(
        ThunderlordRoarEffects effects,
        out NetworkObjectReference apparatusReference
    )
    {
        apparatusReference = default;
        bool removedApparatus = false;

        // After one removal, later roars skip this block until FindRoarTargets or StopLightning
        // resets the flag.
        if ((effects & ThunderlordRoarEffects.Apparatus) != 0 && !apparatusRemoved)
        {
            for (int index = 0; index < apparatuses.Length; index++)
            {
                LungProp apparatus = apparatuses[index];

                if (apparatus == null || !apparatus.isLungDocked || apparatus.NetworkObject == null)
                    continue;

                // Fails when the apparatus is no longer docked; the loop then tries the next one.
                if (!DisconnectApparatus(apparatus))
                    continue;

                apparatusRemoved = true;
                apparatusReference = new NetworkObjectReference(apparatus.NetworkObject);
                removedApparatus = true;
                break;
            }
        }

        if ((effects & ThunderlordRoarEffects.ShipLights) != 0)
        {
            ShipLights shipLights = StartOfRound.Instance.shipRoomLights;

            if (shipLights != null && shipLights.areLightsOn)
                shipLights.SetShipLightsServerRpc(false);
        }

        return removedApparatus;
    }

    /// <summary>
    /// The first yield moves work one frame past the immediate effects. Each loop iteration then
    /// handles at most one turret, one landmine and one enemy before yielding, so the loop lasts as
    /// many frames as the longest list. A disabled category starts its index at the array length
    /// and is skipped.
    /// </summary>
    internal static IEnumerator RunServerEffects(ThunderlordRoarEffects effects, bool removedApparatus)
    {
        yield return null;

        bool forcesTurrets = (effects & ThunderlordRoarEffects.Turrets) != 0;
        bool detonatesLandmines = (effects & ThunderlordRoarEffects.Landmines) != 0;
        bool affectsEnemies = (effects & (ThunderlordRoarEffects.EnemyStun | ThunderlordRoarEffects.ManeaterTransformation | ThunderlordRoarEffects.EarthLeviathanEmergence)) != 0;
        int turretIndex = forcesTurrets ? 0 : turrets.Length;
        int landmineIndex = detonatesLandmines ? 0 : landmines.Length;
        int enemyIndex = 0;
        // The enemy count is fixed at the start. The list is re-read on each step, and the index
        // check below yields null if the list has shrunk. Enemies added later are not visited.
        int enemyLength = affectsEnemies ? RoundManager.Instance.SpawnedEnemies.Count : 0;
        int turretCount = 0;
        int landmineCount = 0;
        int enemyCount = 0;
        int maneaterCount = 0;
        int earthLeviathanCount = 0;

        while (turretIndex < turrets.Length || landmineIndex < landmines.Length || enemyIndex < enemyLength)
        {
            if (turretIndex < turrets.Length)
            {
                Turret? turret = turrets[turretIndex++];

                if (turret != null)
                {
                    // Sets turret mode 3 on the server and sends the same mode to clients; the
                    // final log counts these turrets as berserk.
                    turret.SwitchTurretMode(3);
                    turret.SetToModeClientRpc(3);
                    turretCount++;
                }
            }

            if (landmineIndex < landmines.Length)
            {
                Landmine? landmine = landmines[landmineIndex++];

                // Mines that have already exploded are skipped and not counted.
                if (landmine != null && !landmine.hasExploded)
                {
                    landmine.ExplodeMineServerRpc();
                    landmineCount++;
                }
            }

            if (enemyIndex < enemyLength)
            {
                List<EnemyAI> enemies = RoundManager.Instance.SpawnedEnemies;
                EnemyAI? enemy = enemyIndex < enemies.Count ? enemies[enemyIndex] : null;
                enemyIndex++;

                if (enemy != null && !enemy.isEnemyDead)
                {
                    // One enemy can receive several effects in the same step, as each flag is
                    // checked independently.
                    if ((effects & ThunderlordRoarEffects.EnemyStun) != 0 && enemy.enemyType.canBeStunned)
                    {
                        enemy.SetEnemyStunned(true, EnemyStunSeconds);
                        enemyCount++;
                    }

                    if ((effects & ThunderlordRoarEffects.ManeaterTransformation) != 0 && enemy is CaveDwellerAI caveDweller && !caveDweller.adultContainer.activeSelf && !caveDweller.inTransformingAnimation)
                    {
                        caveDweller.TransformIntoAdult();
                        maneaterCount++;
                    }

                    if ((effects & ThunderlordRoarEffects.EarthLeviathanEmergence) != 0 && enemy is SandWormAI sandWorm && !sandWorm.inEmergingState && !sandWorm.emerged)
                    {
                        sandWorm.StartEmergeAnimation();

                        // Counted only when StartEmergeAnimation actually put the worm into its
                        // emerging state.
                        if (sandWorm.inEmergingState)
                            earthLeviathanCount++;
                    }
                }
            }

            yield return null;
        }

        string apparatusAction = removedApparatus ? "removed the apparatus" : "did not remove the apparatus";

        Log.Debug($"Thunderlord roar set {turretCount} turrets berserk, detonated {landmineCount} landmines, {apparatusAction}, stunned {enemyCount} enemies, transformed {maneaterCount} baby Maneaters and triggered {earthLeviathanCount} Earth Leviathans");
    }

    /// <summary>
    /// Runs on each client in the roar frame, with timing values supplied by the caller. On a host,
    /// the server path has already cleared the apparatus dock flag, so DisconnectApparatus returns
    /// false here. A default reference fails TryGet and does nothing. The local player's fear is
    /// raised on every call, whatever the effect flags.
    /// </summary>
    internal static void RunImmediateClientEffects(
        ThunderlordRoarEffects effects,
        float startGlobalTime,
        float startNormalisedTime,
        float minimumNormalisedTime,
        float globalTimeSpeedMultiplier,
        double startNetworkTime,
        NetworkObjectReference apparatusReference
    )
    {
        if ((effects & ThunderlordRoarEffects.TimeBreak) != 0)
            StartTimeRush(
                startGlobalTime,
                startNormalisedTime,
                minimumNormalisedTime,
                globalTimeSpeedMultiplier,
                startNetworkTime
            );

        if ((effects & ThunderlordRoarEffects.Apparatus) != 0)
        {
            if (apparatusReference.TryGet(out NetworkObject networkObject) &&
                networkObject.TryGetComponent(out LungProp? apparatus))
            {
                DisconnectApparatus(apparatus);
            }
        }

        PlayerControllerB? localPlayer = GameNetworkManager.Instance.localPlayerController;

        if (localPlayer != null)
            localPlayer.JumpToFearLevel(1f, true);
    }

    /// <summary>
    /// Client counterpart of RunServerEffects. It uses the same one-item-per-frame interleaving
    /// over steam valves and enemies, and stuns only when the EnemyStun flag is set.
    /// </summary>
    internal static IEnumerator RunClientEffects(ThunderlordRoarEffects effects)
    {
        yield return null;

        bool cracksValves = (effects & ThunderlordRoarEffects.SteamValves) != 0;
        bool affectsEnemies = (effects & ThunderlordRoarEffects.EnemyStun) != 0;
        int valveIndex = cracksValves ? 0 : steamValves.Length;
        int enemyIndex = 0;
        int enemyLength = affectsEnemies ? RoundManager.Instance.SpawnedEnemies.Count : 0;
        int valveCount = 0;
        int enemyCount = 0;

        while (valveIndex < steamValves.Length || enemyIndex < enemyLength)
        {
            if (valveIndex < steamValves.Length)
            {
                SteamValveHazard? valve = steamValves[valveIndex++];

                if (valve != null && !valve.valveHasCracked)
                {
                    // The cracked flag is set before CrackValve, and cracked valves are skipped,
                    // so each valve is cracked at most once per snapshot.
                    valve.valveHasCracked = true;
                    valve.CrackValve();
                    valveCount++;
                }
            }

            if (enemyIndex < enemyLength)
            {
                List<EnemyAI> enemies = RoundManager.Instance.SpawnedEnemies;
                EnemyAI? enemy = enemyIndex < enemies.Count ? enemies[enemyIndex] : null;
                enemyIndex++;

                if (enemy != null && !enemy.isEnemyDead && enemy.enemyType.canBeStunned)
                {
                    enemy.SetEnemyStunned(true, EnemyStunSeconds);
                    enemyCount++;
                }
            }

            yield return null;
        }

        Log.Debug($"Thunderlord roar cracked {valveCount} valves and stunned {enemyCount} enemies");
    }

    /// <summary>
    /// Clears the dock flag synchronously so repeated calls return false, then runs the disconnect
    /// coroutine on the apparatus itself.
    /// </summary>
    private static bool DisconnectApparatus(LungProp apparatus)
    {
        if (!apparatus.isLungDocked)
            return false;

        apparatus.isLungDocked = false;
        apparatus.StartCoroutine(apparatus.DisconnectFromMachinery());
        return true;
    }

    /// <summary>
    /// The minimum is capped at the start value, so samples always fall in [minimum, start],
    /// earlier in the day. For example, start 0.6 and minimum 0.4 give samples between 0.4 and 0.6.
    /// </summary>
    private static void StartTimeRush(
        float startGlobalTime,
        float startNormalisedTime,
        float minimumNormalisedTime,
        float globalTimeSpeedMultiplier,
        double startNetworkTime
    )
    {
        timeRushActive = true;
        timeRushFinishing = false;
        timeRushStartNetworkTime = startNetworkTime;
        timeRushStartGlobalTime = startGlobalTime;
        timeRushStartNormalisedTime = startNormalisedTime;
        timeRushMinimumNormalisedTime = Mathf.Min(minimumNormalisedTime, startNormalisedTime);
        timeRushGlobalTimeSpeedMultiplier = globalTimeSpeedMultiplier;
        timeRushSampleIndex = -1;
        timeRushSampledNormalisedTime = startNormalisedTime;
        timeRushRandom = new Random(StartOfRound.Instance.randomMapSeed + 6969);
        Log.Debug($"Time rewind started from {startNormalisedTime:0.000} with samples from {timeRushMinimumNormalisedTime:0.000}");
    }

    /// <summary>
    /// Elapsed time comes from the network server clock and the start network time, so clients
    /// track the same schedule; a start in the future clamps to 0. targetGlobalTime is where global
    /// time would be after advancing at the given multiplier.
    /// </summary>
    internal static void UpdateTimeRush(TimeOfDay timeOfDay)
    {
        if (!timeRushActive)
            return;

        double now = NetworkManager.Singleton.ServerTime.Time;
        float elapsedSeconds = Mathf.Max(0f, (float)(now - timeRushStartNetworkTime));
        float targetGlobalTime = timeRushStartGlobalTime + elapsedSeconds * timeRushGlobalTimeSpeedMultiplier;

        if (elapsedSeconds >= TimeRushDurationSeconds)
        {
            timeRushFinishing = true;
            // Once the duration is reached, global time is placed one frame's advance behind the
            // target. Only the finishing flag is set; StopTimeRush ends the rush.
            timeOfDay.globalTime = targetGlobalTime - Time.deltaTime * timeOfDay.globalTimeSpeedMultiplier;
            return;
        }

        // For example, 1.3 s elapsed gives index 5. The loop draws one random value for every
        // sample index reached, including skipped ones, so which value is shown at a given time
        // does not depend on the frame rate.
        int elapsedSampleIndex = Mathf.FloorToInt(elapsedSeconds * TimeRushSamplesPerSecond);

        while (timeRushSampleIndex < elapsedSampleIndex)
        {
            timeRushSampleIndex++;
            timeRushSampledNormalisedTime = Mathf.Lerp(
                timeRushMinimumNormalisedTime,
                timeRushStartNormalisedTime,
                (float)timeRushRandom!.NextDouble()
            );
        }

        // For example, 0.25 s gives 0.5, 0.5 s gives 1, 3.25 s gives 1 - 2.75 / 5.5 = 0.5, and 6 s
        // would give 0.
        float intensity = elapsedSeconds <= TimeRushAccelerationSeconds
            ? elapsedSeconds / TimeRushAccelerationSeconds
            : 1f - (elapsedSeconds - TimeRushAccelerationSeconds) / (TimeRushDurationSeconds - TimeRushAccelerationSeconds);
        float currentNormalisedTime = NormaliseTime(timeOfDay, targetGlobalTime);
        // The current normalised time is blended toward the sample by intensity. The difference is
        // converted back to global-time units by multiplying by totalTime and dividing by
        // DaySpeedMultiplier. For example, current 0.6, sample 0.5 and intensity 1 shift global
        // time back by 0.1 × totalTime / DaySpeedMultiplier.
        float displayedNormalisedTime = Mathf.Lerp(currentNormalisedTime, timeRushSampledNormalisedTime, intensity);
        float displayedDayTime = targetGlobalTime - (currentNormalisedTime - displayedNormalisedTime) *
            timeOfDay.totalTime / timeOfDay.currentLevel.DaySpeedMultiplier;

        // Clamped so the rewind never sets a negative global time.
        timeOfDay.globalTime = Mathf.Max(0f, displayedDayTime - Time.deltaTime * timeOfDay.globalTimeSpeedMultiplier);
    }

    /// <summary>
    /// Always resets the rush fields. Only when a rush was active does it recompute the day time
    /// from the level, push the normalised value to the sun animator and refresh the inside
    /// lighting. Update(0) applies the animator value without advancing time.
    /// </summary>
    internal static void StopTimeRush()
    {
        bool wasActive = timeRushActive;

        timeRushActive = false;
        timeRushFinishing = false;
        timeRushStartNetworkTime = 0d;
        timeRushStartGlobalTime = 0f;
        timeRushStartNormalisedTime = 0f;
        timeRushMinimumNormalisedTime = 0f;
        timeRushGlobalTimeSpeedMultiplier = 0f;
        timeRushSampleIndex = -1;
        timeRushSampledNormalisedTime = 0f;
        timeRushRandom = null;

        if (!wasActive)
            return;

        TimeOfDay timeOfDay = TimeOfDay.Instance;

        if (timeOfDay != null && timeOfDay.currentLevel != null)
        {
            timeOfDay.currentDayTime = timeOfDay.CalculatePlanetTime(timeOfDay.currentLevel);
            timeOfDay.normalizedTimeOfDay = Mathf.Clamp(timeOfDay.currentDayTime / timeOfDay.totalTime, 0f, 0.99f);

            if (timeOfDay.sunAnimator != null)
            {
                timeOfDay.sunAnimator.SetFloat(TimeOfDayHash, timeOfDay.normalizedTimeOfDay);

                if (timeOfDay.sunAnimator.isActiveAndEnabled)
                    timeOfDay.sunAnimator.Update(0f);
            }

            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null && StartOfRound.Instance != null)
                timeOfDay.SetInsideLightingDimness(false);
        }

        Log.Debug("Restored time of the day");
    }

    /// <summary>
    /// Converts global time to a normalised day fraction: it applies the level offset and day
    /// speed, wraps by totalTime + 1, then clamps to 0–0.99. For example, global time 50 with
    /// offset 0, multiplier 1 and totalTime 100 gives 0.5.
    /// </summary>
    private static float NormaliseTime(TimeOfDay timeOfDay, float globalTime)
    {
        float dayTime = (globalTime + timeOfDay.currentLevel.OffsetFromGlobalTime) *
            timeOfDay.currentLevel.DaySpeedMultiplier % (timeOfDay.totalTime + 1f);

        return Mathf.Clamp(dayTime / timeOfDay.totalTime, 0f, 0.99f);
    }

    /// <summary>
    /// Stopping first restores anything left from an earlier run. Global flashlight interference is
    /// raised, then each frame plays one flashlight flicker sound, randomly toggles one lit helmet
    /// light and triggers one powered-light animator. Three more passes re-randomise the recorded
    /// helmet lights one per frame, with 0.05 s gaps. After a 0.3 s wait, everything is restored.
    /// </summary>
    internal static IEnumerator FlickerPoweredLights()
    {
        StopFlickerPoweredLights();

        Random random = new(StartOfRound.Instance.randomMapSeed + 696969);
        FlashlightItem.globalFlashlightInterferenceLevel = 1;
        flickeringFlashlights = UnityEngine.Object.FindObjectsByType<FlashlightItem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        RoundManager roundManager = RoundManager.Instance;
        List<Animator>? poweredLights = roundManager != null ? roundManager.allPoweredLightsAnimators : null;
        int poweredLightCount = poweredLights != null ? poweredLights.Count : 0;
        int flashlightIndex = 0;
        int playerIndex = 0;
        int poweredLightIndex = 0;

        yield return null;

        while (flashlightIndex < flickeringFlashlights.Length || playerIndex < players.Length ||
               poweredLightIndex < poweredLightCount)
        {
            if (flashlightIndex < flickeringFlashlights.Length)
            {
                FlashlightItem flashlight = flickeringFlashlights[flashlightIndex++];
                if (flashlight != null && flashlight.flashlightAudio != null && flashlight.flashlightFlicker != null)
                {
                    flashlight.flashlightAudio.PlayOneShot(flashlight.flashlightFlicker);
                    WalkieTalkie.TransmitOneShotAudio(flashlight.flashlightAudio, flashlight.flashlightFlicker, 0.8f);
                }
            }

            if (playerIndex < players.Length)
            {
                PlayerControllerB player = players[playerIndex++];
                if (player != null && player.helmetLight != null && player.helmetLight.enabled)
                {
                    // Recorded before toggling, so the restore step re-enables exactly the lights
                    // that were on.
                    flickeringHelmetLights.Add(player.helmetLight);
                    player.helmetLight.enabled = random.Next(0, 2) == 0;
                }
            }

            if (poweredLightIndex < poweredLightCount)
            {
                // Re-checks the live count so a shrunk list yields null instead of an index error.
                Animator? poweredLight = poweredLightIndex < poweredLights!.Count ? poweredLights[poweredLightIndex] : null;
                poweredLightIndex++;

                if (poweredLight != null)
                    poweredLight.SetTrigger(FlickerHash);
            }

            yield return null;
        }

        Log.Debug($"Flickering {flickeringFlashlights.Length} flashlights, {flickeringHelmetLights.Count} helmet lights and {poweredLightCount} powered lights");

        for (int flicker = 0; flicker < 3; flicker++)
        {
            for (int index = 0; index < flickeringHelmetLights.Count; index++)
            {
                Light? light = flickeringHelmetLights[index];

                if (light != null)
                    light.enabled = random.Next(0, 2) == 0;

                yield return null;
            }

            yield return flickerPassGap;
        }

        yield return flickerRestoreDelay;

        StopFlickerPoweredLights();
    }

    /// <summary>
    /// Clears each recorded flashlight's interference level and re-enables the recorded helmet
    /// lights. It then empties both records and resets the global interference level; with nothing
    /// recorded, only that global reset has an effect.
    /// </summary>
    internal static void StopFlickerPoweredLights()
    {
        for (int index = 0; index < flickeringFlashlights.Length; index++)
        {
            FlashlightItem? flashlight = flickeringFlashlights[index];

            if (flashlight != null)
                flashlight.flashlightInterferenceLevel = 0;
        }

        flickeringFlashlights = Array.Empty<FlashlightItem>();

        for (int index = 0; index < flickeringHelmetLights.Count; index++)
        {
            Light? light = flickeringHelmetLights[index];

            if (light != null)
                light.enabled = true;
        }

        flickeringHelmetLights.Clear();
        FlashlightItem.globalFlashlightInterferenceLevel = 0;
    }

    /// <summary>
    /// Shows the ship map's lost-signal UI for 12 real seconds and records the end time read by
    /// LostSignalActive. Afterwards the UI is left on only if the map reports the player is in
    /// caves.
    /// </summary>
    internal static IEnumerator ShowLostSignal()
    {
        StartOfRound startOfRound = StartOfRound.Instance;

        if (startOfRound == null || startOfRound.mapScreen == null ||
            startOfRound.mapScreen.LostSignalUI == null)
        {
            yield break;
        }

        ManualCameraRenderer mapScreen = startOfRound.mapScreen;
        lostSignalEndTime = Time.realtimeSinceStartup + LostSignalSeconds;
        mapScreen.LostSignalUI.SetActive(true);
        yield return new WaitForSecondsRealtime(LostSignalSeconds);

        lostSignalEndTime = 0f;
        if (mapScreen != null && mapScreen.LostSignalUI != null)
            mapScreen.LostSignalUI.SetActive(mapScreen.playerIsInCaves);
    }

    /// <summary>
    /// Ends the display early, restoring the UI to its caves-based state when the map screen
    /// exists.
    /// </summary>
    internal static void StopLostSignal()
    {
        lostSignalEndTime = 0f;

        StartOfRound startOfRound = StartOfRound.Instance;

        if (startOfRound == null || startOfRound.mapScreen == null ||
            startOfRound.mapScreen.LostSignalUI == null)
        {
            return;
        }

        startOfRound.mapScreen.LostSignalUI.SetActive(startOfRound.mapScreen.playerIsInCaves);
    }

    /// <summary>
    /// True only for the ship's map screen renderer, and only before the recorded end time.
    /// </summary>
    internal static bool LostSignalActive(ManualCameraRenderer manualCameraRenderer)
    {
        StartOfRound startOfRound = StartOfRound.Instance;

        return lostSignalEndTime > Time.realtimeSinceStartup && startOfRound != null &&
            manualCameraRenderer == startOfRound.mapScreen;
    }

    /// <summary>
    /// Requires stormyWeather, so it is only reached after StartLightning found the prefabs. The
    /// clone is named with its pool index and stopped so it stays silent until used.
    /// </summary>
    private static AudioSource CreateThunderAudioSource()
    {
        AudioSource thunderAudioSource = UnityEngine.Object.Instantiate(stormyWeather!.targetedStrikeAudio, thunderlordParent);
        thunderAudioSource.gameObject.name = $"{Plugin.PLUGIN_GUID}.ThunderlordRoarThunder.{thunderAudioSources.Count}";
        thunderAudioSource.Stop();
        return thunderAudioSource;
    }

    /// <summary>
    /// The shake is based on the distance from the watched camera: a dead player with a spectated
    /// player uses that player's camera. Under 40 units gives a big shake, 40 to 110 a long shake,
    /// and farther none. The walkie-talkie transmission needs a clip.
    /// </summary>
    private static void PlayThunderEffects(Vector3 strikePosition, AudioSource thunderAudioSource, AudioClip? thunderClip)
    {
        AudioHelpers.PlayOneShot(thunderAudioSource, thunderClip);

        GameNetworkManager networkManager = GameNetworkManager.Instance;
        PlayerControllerB? player = null;

        if (networkManager != null)
            player = networkManager.localPlayerController;

        if (player != null)
        {
            if (player.isPlayerDead && player.spectatedPlayerScript != null)
                player = player.spectatedPlayerScript;

            float distance = Vector3.Distance(player.gameplayCamera.transform.position, strikePosition);
            HUDManager hudManager = HUDManager.Instance;

            if (hudManager != null)
            {
                if (distance < 40f)
                    hudManager.ShakeCamera(ScreenShakeType.Big);
                else if (distance < 110f)
                    hudManager.ShakeCamera(ScreenShakeType.Long);
            }
        }

        if (thunderClip != null)
            WalkieTalkie.TransmitOneShotAudio(thunderAudioSource, thunderClip);
    }

    /// <summary>
    /// Clones the vanilla explosion particle under the roar parent and clears it so it starts idle.
    /// </summary>
    private static ParticleSystem CreateImpactParticle()
    {
        ParticleSystem impactParticle = UnityEngine.Object.Instantiate(stormyWeather!.explosionEffectParticle, thunderlordParent);
        impactParticle.gameObject.name = $"{Plugin.PLUGIN_GUID}.ThunderlordRoarImpact.{impactParticles.Count}";
        impactParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return impactParticle;
    }

    /// <summary>
    /// Returns the first source not playing. When all are busy it adds a new one, so the pool only
    /// grows until StopLightning.
    /// </summary>
    private static AudioSource GetThunderAudioSource()
    {
        for (int index = 0; index < thunderAudioSources.Count; index++)
        {
            AudioSource thunderAudioSource = thunderAudioSources[index];

            if (!thunderAudioSource.isPlaying)
                return thunderAudioSource;
        }

        AudioSource newThunderAudioSource = CreateThunderAudioSource();
        thunderAudioSources.Add(newThunderAudioSource);
        return newThunderAudioSource;
    }

    /// <summary>
    /// IsAlive(true) also checks child systems, so a particle is reused only after its whole
    /// hierarchy has finished.
    /// </summary>
    private static ParticleSystem GetImpactParticle()
    {
        for (int index = 0; index < impactParticles.Count; index++)
        {
            ParticleSystem impactParticle = impactParticles[index];

            if (!impactParticle.IsAlive(true))
                return impactParticle;
        }

        ParticleSystem newImpactParticle = CreateImpactParticle();
        impactParticles.Add(newImpactParticle);
        return newImpactParticle;
    }

    /// <summary>
    /// Destroys each tracked bolt object, skipping those already destroyed, and empties the list.
    /// </summary>
    private static void DestroyLightningBolts()
    {
        for (int index = 0; index < lightningBolts.Count; index++)
        {
            LightningBoltPrefabScript? lightning = lightningBolts[index];

            if (lightning != null)
                UnityEngine.Object.Destroy(lightning.gameObject);
        }

        lightningBolts.Clear();
    }
}
