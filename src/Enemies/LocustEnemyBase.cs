/*
 * Runs a shared AI for locust-type enemies as a state machine (Sleep, Wake, Idle, Wander,
 * Investigate, Chase, Attack, Hurt) that only the owning client advances. Update counts down an AI
 * timer and calls DoAIInterval, which applies finished path queries, refreshes target memory and
 * then dispatches to the handler for the current state. SetState changes the state locally and
 * sends it over RPC, so the other clients play matching animations and smooth toward the synced
 * position and yaw. Locusts on the same side (inside or outside) share static data: a group home
 * they wander and sleep around, a last-seen-player time that keeps them from sleeping, and a live
 * count. Animations are driven directly on layer 0 of the Animator and end by time, by an
 * animation event, or never (loops).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HatLib.Tools;
using PathfindingLib.API.SmartPathfinding;
using PathfindingLib.Utilities;
using TemporalStormWeather.Utils;
using TemporalStormWeather.ScriptableObjects;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Enemies;

public abstract class LocustEnemyBase : EnemyAI, ISmartAI
{
    /// <summary>
    /// Number of random tries for an outdoor den spot around the ship's landing position, and the
    /// ring they are drawn from: 28 to 42 units out, snapped to navmesh within 6 units.
    /// </summary>
    private const int ShipDenRolls = 8;
    private const float ShipDenMinRange = 28f;
    private const float ShipDenMaxRange = 42f;
    private const float ShipDenNavRadius = 6f;
    private static readonly int InSpawningAnimationHash = Animator.StringToHash("inSpawningAnimation");
    /// <summary>
    /// Names already logged for a missing agent or missing AI nodes, so each enemy type warns once
    /// per session and not once per instance.
    /// </summary>
    private static readonly HashSet<string> loggedMissingAgents = new();
    private static readonly HashSet<string> loggedMissingNodes = new();
    /// <summary>
    /// Shared hit buffer for line-of-sight raycasts; holds at most 12 hits, and any beyond that are
    /// dropped.
    /// </summary>
    private static readonly RaycastHit[] sightHits = new RaycastHit[12];

    /// <summary>
    /// Maps a player's client ID to the single locust attached to that player. The helper methods
    /// below read and change it.
    /// </summary>
    private static readonly Dictionary<ulong, LocustEnemyBase> attachedLocustsByPlayer = new();

    /// <summary>
    /// Per-side group state, chosen through the isOutside properties further down. Inside and
    /// outside locusts keep separate counts, home positions and last-seen times, and these are
    /// reset when the last locust of a side is destroyed.
    /// </summary>
    private static int activeInsideLocustCount;
    private static int activeOutsideLocustCount;
    private static bool insideGroupHomeSet;
    private static bool outsideGroupHomeSet;
    private static Vector3 insideGroupHomePosition;
    private static Vector3 outsideGroupHomePosition;
    /// <summary>
    /// Starting at -1000 makes Time.time minus this value very large, so the seen-recently check
    /// never holds before a real sighting.
    /// </summary>
    private static float lastInsideGroupPlayerSeenTime = -1000f;
    private static float lastOutsideGroupPlayerSeenTime = -1000f;

    /// <summary>
    /// Tuning values that subclasses may overwrite. Ranges are in world units, times are in
    /// seconds, and the multipliers scale a range.
    /// </summary>
    protected float seekingRange = 14f;
    protected float closeAwarenessRange = 3.4f;
    protected float viewWidth = 70f;
    protected float crouchDetectionMultiplier = 0.55f;
    protected float targetMemorySeconds = 3f;
    protected float walkSpeed = 3f;
    protected float sleepChance = 0.06f;
    protected float minSleepTime = 10f;
    protected float maxSleepTime = 26f;
    protected float minWanderDistance = 4f;
    protected float maxWanderDistance = 18f;
    protected float safeSpaceRange = 18f;
    protected float bodyInvestigationRange = 30f;
    protected float safeSpaceHeightTolerance = 2.25f;
    protected float sleepSpacing = 4.5f;
    protected float runSpeed = 5.5f;
    protected float dieAnimationSeconds = 1.25f;
    protected float idleAnimationSeconds = 4f;
    protected float sleepAnimationSeconds = 1.75f;
    protected float animationCrossFadeSeconds = 0.1f;
    protected float safeSleepSeconds = 20f;
    protected float attackHeightTolerance = 1.15f;

    /// <summary>
    /// State of the current base-layer animation. baseAnimationFinished becomes true when a timed
    /// clip runs out, when an event handler reports the end, or when the animation is cleared. The
    /// state handlers poll it to move on.
    /// </summary>
    protected LocustState locustState = LocustState.None;
    protected bool baseAnimationFinished = true;
    protected LocustState baseAnimationState = LocustState.None;
    protected string baseAnimationName = string.Empty;
    protected int baseAnimationLayer = -1;
    protected float baseAnimationSeconds = 1f;
    /// <summary>
    /// One reusable smart-path query. The positions and scores lists are parallel (index i in one
    /// matches index i in the other), and movementPathState records which locust state asked for
    /// the query, so a stale result can be thrown away.
    /// </summary>
    private readonly SmartPathTask movementPathTask = new();
    private readonly List<Vector3> movementPathPositions = new();
    private readonly List<float> movementPathScores = new();
    private LocustState movementPathState = LocustState.None;
    /// <summary>
    /// aiTimer counts down to the next DoAIInterval. The other timers are reduced by AIIntervalTime
    /// once per interval, not per frame.
    /// </summary>
    protected float aiTimer;
    protected float sleepTimer;
    protected float targetLostTimer;
    protected float attackCooldownTimer;
    protected bool attackDamageDone;
    protected float stuckTimer;
    protected float stuckRepathTimer;
    protected Vector3 stuckPosition;
    /// <summary>
    /// Remote-side smoothing data: the SmoothDamp velocity for position and the last yaw received
    /// over RPC. lastSyncedYaw is the owner's yaw at its last send.
    /// </summary>
    protected Vector3 networkVelocity;
    protected float networkTargetYaw;
    protected float lastSyncedYaw;
    protected bool baseAnimationActive;
    protected int baseAnimationHash;
    protected float baseAnimationElapsedSeconds;
    protected float baseAnimationCrossFadeTimer;
    protected AnimationPlayback baseAnimationPlayback;
    protected Coroutine baseAnimationRoutine;
    private MaterialPropertyBlock deadEmissionPropertyBlock;
    private int emissiveColorPropertyId;
    private Coroutine deadVisualFlickerRoutine;
    private Coroutine idleGlowRoutine;
    private float normalLightIntensity;
    /// <summary>
    /// The state a hurt reaction returns to. It is kept only for subclasses where UsesHurtState is
    /// true.
    /// </summary>
    private LocustState stateBeforeHurt = LocustState.Idle;
    [Header("Death")] [SerializeField] protected Collider bodyCollider;
    [SerializeField] private Light locustLight;
    [SerializeField] private MeshRenderer[] deadFlickerMeshRenderers = Array.Empty<MeshRenderer>();
    [SerializeField] [Min(0f)] private float deadLightFlickerIntensity = 0.18f;
    [SerializeField] [Min(0f)] private float deadEmissionFlickerIntensity = 1f;
    /// <summary>
    /// Set while walking home in order to fall asleep on arrival. It is cleared by any target,
    /// noise or wander order.
    /// </summary>
    private bool relocatingToSleepSpot;
    private bool investigateAnimationStarted;
    private float investigateAnimationDelayTimer;
    private bool movementPathRequested;
    private bool smartPathfindingRegistered;
    private float idleTimer;
    private float movementPathRequestTimer;
    /// <summary>
    /// Fixed horizontal offset from the group home, chosen once in Start, so each locust rests at
    /// its own spot instead of all stacking on the home point.
    /// </summary>
    private Vector3 safeRestOffset;

    protected abstract string EnemyLogName { get; }
    protected abstract void UpdateAttack(float deltaTime);
    protected virtual bool UsesHurtState => false;
    /// <summary>
    /// By default the locust turns toward its target only while chasing. Update applies this every
    /// frame on the owner, at TargetTurnDegreesPerSecond.
    /// </summary>
    protected virtual bool RotateTowardTargetThisFrame => locustState == LocustState.Chase;
    protected virtual float TargetTurnDegreesPerSecond => 360f;
    protected virtual LocustAudioLibrary AudioProfile => null;
    /// <summary>
    /// Builds a new array on each read, in the order hurt, idle, saw, drill, grab, drillPierce. It
    /// is empty when there is no audio profile.
    /// </summary>
    internal AudioClip[] AudioClips => AudioProfile is { } a ? new[] { a.hurt, a.idle, a.saw, a.drill, a.grab, a.drillPierce } : Array.Empty<AudioClip>();
    protected virtual float AttackRange => 0f;
    protected virtual float AttackAngleDegrees => 24f;
    protected virtual bool HoldsAttackRangeDuringCooldown => false;
    protected virtual float AttackCooldownSeconds => 0f;
    /// <summary>
    /// True only when some other locust already holds the player's slot. A player with no entry, or
    /// whose entry is this same locust, gives false.
    /// </summary>
    protected static bool PlayerHasAnotherAttachedLocust(ulong playerClientId, LocustEnemyBase locust)
    {
        return attachedLocustsByPlayer.TryGetValue(playerClientId, out var attachedLocust) && attachedLocust != locust;
    }
    /// <summary>
    /// Overwrites any existing entry, so the last locust to attach takes the slot.
    /// </summary>
    protected static void AttachLocustToPlayer(ulong playerClientId, LocustEnemyBase locust)
    {
        attachedLocustsByPlayer[playerClientId] = locust;
    }
    /// <summary>
    /// Removes the entry only if this locust still owns it, so a locust that lost the slot cannot
    /// clear the new holder.
    /// </summary>
    protected static void ClearAttachedLocust(ulong playerClientId, LocustEnemyBase locust)
    {
        if (attachedLocustsByPlayer.TryGetValue(playerClientId, out var attachedLocust) && attachedLocust == locust)
        {
            attachedLocustsByPlayer.Remove(playerClientId);
        }
    }
    /// <summary>
    /// Reads or writes the count for this locust's side. It is raised in Start and lowered in
    /// OnDestroy.
    /// </summary>
    private int ActiveLocustCount
    {
        get => isOutside ? activeOutsideLocustCount : activeInsideLocustCount;
        set
        {
            if (isOutside)
            {
                activeOutsideLocustCount = value;
            }
            else
            {
                activeInsideLocustCount = value;
            }
        }
    }

    /// <summary>
    /// Sends every eligible locust within range into Wander, sleeping ones included. Eligibility is
    /// owner-side, alive, and not chasing, attacking or hurt. The distance check is full 3D with
    /// squared values, so a range of 10 compares against 100.
    /// </summary>
    internal static void WakeNearbyLocusts(Vector3 position, float range)
    {
        if (RoundManager.Instance == null)
        {
            return;
        }

        float rangeSquared = range * range;
        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            if (RoundManager.Instance.SpawnedEnemies[i] is not LocustEnemyBase locust || !locust.CanWakeFromExternalStimulus())
            {
                continue;
            }

            if ((locust.transform.position - position).sqrMagnitude > rangeSquared)
            {
                continue;
            }

            locust.BeginWander();
        }
    }

    /// <summary>
    /// Rolls a wake chance for each eligible locust on its own: 25% at level 1, 55% at level 2, 85%
    /// at level 3 and above, and none at 0 or below. For example, with four eligible locusts at
    /// level 2, each wakes when Random.value is under 0.55.
    /// </summary>
    internal static void WakeForWarningLevel(int warningLevel)
    {
        if (RoundManager.Instance == null)
        {
            return;
        }

        float chance = warningLevel switch
        {
            1 => 0.25f,
            2 => 0.55f,
            >= 3 => 0.85f,
            _ => 0f
        };
        if (chance <= 0f)
        {
            return;
        }

        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            if (RoundManager.Instance.SpawnedEnemies[i] is not LocustEnemyBase locust || !locust.CanWakeFromExternalStimulus() || UnityEngine.Random.value >= chance)
            {
                continue;
            }

            locust.BeginWander();
        }
    }

    /// <summary>
    /// Per-side accessors in the same pattern as ActiveLocustCount. Every locust on one side reads
    /// and writes the same static home and seen-time.
    /// </summary>
    private bool GroupHomeSet
    {
        get => isOutside ? outsideGroupHomeSet : insideGroupHomeSet;
        set
        {
            if (isOutside)
            {
                outsideGroupHomeSet = value;
            }
            else
            {
                insideGroupHomeSet = value;
            }
        }
    }

    private Vector3 GroupHomePosition
    {
        get => isOutside ? outsideGroupHomePosition : insideGroupHomePosition;
        set
        {
            if (isOutside)
            {
                outsideGroupHomePosition = value;
            }
            else
            {
                insideGroupHomePosition = value;
            }
        }
    }

    private float LastGroupPlayerSeenTime
    {
        get => isOutside ? lastOutsideGroupPlayerSeenTime : lastInsideGroupPlayerSeenTime;
        set
        {
            if (isOutside)
            {
                lastOutsideGroupPlayerSeenTime = value;
            }
            else
            {
                lastInsideGroupPlayerSeenTime = value;
            }
        }
    }

    /// <summary>
    /// Without a nav agent the component disables itself, so Update and the AI never run for it.
    /// </summary>
    public override void Start()
    {
        base.Start();
        deadEmissionPropertyBlock = new MaterialPropertyBlock();
        emissiveColorPropertyId = Shader.PropertyToID("_EmissiveColor");
        normalLightIntensity = 0f;
        if (locustLight != null)
        {
            normalLightIntensity = locustLight.intensity;
        }
        if (agent == null)
        {
            if (loggedMissingAgents.Add(EnemyLogName))
            {
                Log.Error($"{EnemyLogName} is missing a nav mesh agent");
            }
            enabled = false;
            return;
        }

        // Only the owner registers with smart pathfinding, and OnDestroy unregisters only when
        // this flag was set.
        if (IsOwner)
        {
            SmartPathfinding.RegisterSmartAgent(agent);
            smartPathfindingRegistered = true;
        }

        // The first locust on a side to start picks the home for the whole group. Outside, the
        // home is a navmesh point near the ship. If none of the eight rolls finds one, the last
        // snapped result from GetNavMeshPosition is kept. Inside, the home is this locust's spawn
        // position.
        if (!GroupHomeSet)
        {
            GroupHomeSet = true;
            if (isOutside)
            {
                Vector3 shipWorldPosition = StartOfRound.Instance.shipLandingPosition.position;
                Vector3 chosenDenWorldPosition = shipWorldPosition;
                for (int rolls = 0; rolls < ShipDenRolls; rolls++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float distance = UnityEngine.Random.Range(ShipDenMinRange, ShipDenMaxRange);
                    Vector3 offset = new(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    chosenDenWorldPosition = RoundManager.Instance.GetNavMeshPosition(shipWorldPosition + offset, RoundManager.Instance.navHit, ShipDenNavRadius, agentMask);
                    if (RoundManager.Instance.GotNavMeshPositionResult)
                    {
                        break;
                    }
                }
                GroupHomePosition = chosenDenWorldPosition;
            }
            else
            {
                GroupHomePosition = transform.position;
            }

            // Counts as a fresh sighting, so IsSafeToSleep refuses sleep for the first
            // safeSleepSeconds after the group forms.
            LastGroupPlayerSeenTime = Time.time;
        }
        // Rest radius is clamped between minWanderDistance and the smaller of safeSpaceRange and
        // maxWanderDistance. With the defaults of 4, 18 and 18, the radius is 18, so the offset
        // length falls between 4 and 18.
        float maxRestRadius = Mathf.Max(minWanderDistance, Mathf.Min(safeSpaceRange, maxWanderDistance));
        float restAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        float restDistance = UnityEngine.Random.Range(minWanderDistance, maxRestRadius);
        safeRestOffset = new Vector3(Mathf.Cos(restAngle), 0f, Mathf.Sin(restAngle)) * restDistance;
        ActiveLocustCount++;
        ventAnimationFinished = true;
        agent.speed = walkSpeed;
        // Gives values from 40 to 79 by enemy index. For example, index 45 gives 45 and index 83
        // gives 43, which spreads the avoidance order among neighbours.
        agent.avoidancePriority = 40 + (thisEnemyIndex % 40);
        updatePositionThreshold = 0.45f;
        syncMovementSpeed = 0.1f;
        // A random first countdown spreads the locusts' AI intervals over different frames.
        aiTimer = UnityEngine.Random.Range(0f, AIIntervalTime);
        stuckPosition = transform.position;
        networkTargetYaw = transform.eulerAngles.y;
        lastSyncedYaw = networkTargetYaw;
        // The custom animation system only uses layer 0. The animator is held at speed 0 until
        // StartBaseAnimation plays something.
        baseAnimationLayer = creatureAnimator != null && creatureAnimator.layerCount > 0 ? 0 : -1;
        if (creatureAnimator != null)
        {
            creatureAnimator.speed = 0f;
        }

        // Non-owners only show the state. They start in Idle and wait for state RPCs, with no AI
        // or pathing.
        if (!IsOwner)
        {
            locustState = LocustState.Idle;
            ApplyRemoteState(locustState);
            return;
        }

        SetState(LocustState.Idle);
        // A locust that spawns outside its side's home area walks back right away instead of
        // idling.
        if (ShouldReturnHome())
        {
            BeginWander();
        }
    }

    public override void OnDestroy()
    {
        if (agent != null && smartPathfindingRegistered)
        {
            SmartPathfinding.UnregisterSmartAgent(agent);
        }
        // Floors at 0. When the last locust of a side goes away, the home and seen-time reset, so
        // the next group to spawn picks a new home.
        ActiveLocustCount = Mathf.Max(0, ActiveLocustCount - 1);
        if (ActiveLocustCount == 0)
        {
            GroupHomeSet = false;
            LastGroupPlayerSeenTime = -1000f;
        }
        movementPathTask.Dispose();
        StopBaseAnimation();
        this.Stop(ref deadVisualFlickerRoutine);
        this.Stop(ref idleGlowRoutine);
        base.OnDestroy();
    }

    /// <summary>
    /// Dead locusts skip all per-frame work. Remote clients only interpolate the synced position
    /// and yaw.
    /// </summary>
    public override void Update()
    {
        if (isEnemyDead)
        {
            return;
        }

        // Ownership decides who runs the AI. The owner sets client calculation on, and any other
        // client clears it if it was set.
        if (!IsOwner)
        {
            if (isClientCalculatingAI)
            {
                SetClientCalculatingAI(false);
            }
            UpdateRemoteMotion();
            return;
        }

        if (!isClientCalculatingAI && agent != null)
        {
            SetClientCalculatingAI(true);
        }

        // The spawn animation is skipped; the flag is closed on the first owner frame.
        if (!ventAnimationFinished)
        {
            ventAnimationFinished = true;
            if (creatureAnimator != null)
            {
                creatureAnimator.SetBool(InSpawningAnimationHash, false);
            }
        }

        UpdateStunTimers();

        // Each new interval adds ±0.015 s of random jitter, so separate locusts do not line up
        // over time.
        aiTimer -= Time.deltaTime;
        if (aiTimer <= 0f)
        {
            DoAIInterval();
            aiTimer = AIIntervalTime + UnityEngine.Random.Range(-0.015f, 0.015f);
        }

        // Turning is done every frame instead of per interval, so the turn speed in degrees per
        // second stays smooth.
        if (RotateTowardTargetThisFrame && targetPlayer != null && PlayerIsTargetable(targetPlayer))
        {
            RotateToward(targetPlayer.transform.position, TargetTurnDegreesPerSecond, Time.deltaTime);
        }

        SyncRotationIfNeeded();
    }

    public override void DoAIInterval()
    {
        if (!IsOwner || isEnemyDead)
        {
            return;
        }

        // Off the navmesh, the locust stops chasing and heading to a destination, and the state
        // logic waits until the agent is placed again.
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            return;
        }

        // While stunned the agent stops and the state handlers are skipped, but base.DoAIInterval
        // still runs.
        if (stunNormalizedTimer > 0f)
        {
            agent.isStopped = true;
            moveTowardsDestination = false;
            base.DoAIInterval();
            return;
        }

        if (attackCooldownTimer > 0f)
        {
            attackCooldownTimer -= AIIntervalTime;
        }

        if (stuckRepathTimer > 0f)
        {
            stuckRepathTimer -= AIIntervalTime;
        }

        // Order matters here. A finished path query is applied before target memory can switch
        // states, so a result for an older state is caught by the state check inside
        // ProcessMovementPathTask.
        ProcessMovementPathTask();
        UpdateTargetMemory();
        switch (locustState)
        {
            case LocustState.Sleep:
                DoSleepInterval();
                break;
            case LocustState.Wake:
                // Fallback exit from Wake. WakeFinishedFromAnimationEvent normally moves to Idle,
                // but an interval that finds the animation already finished does the same.
                if (baseAnimationFinished)
                {
                    SetState(LocustState.Idle);
                }
                break;
            case LocustState.Idle:
                DoIdleInterval();
                break;
            case LocustState.Wander:
                DoWanderInterval();
                break;
            case LocustState.Investigate:
                DoInvestigateInterval();
                break;
            case LocustState.Chase:
                DoChaseInterval();
                break;
            case LocustState.Attack:
                UpdateAttack(AIIntervalTime);
                break;
            case LocustState.Hurt:
                UpdateHurt();
                break;
        }

        // Stuck checks run after the state handler, so they look at the movement flags that
        // handler just set.
        HandleStuck();
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        // Touching a sleeping locust does nothing: it does not wake it and does not alert the
        // group.
        if (!IsOwner || locustState == LocustState.Sleep)
        {
            return;
        }

        var player = MeetsStandardPlayerCollisionConditions(other);
        if (player == null)
        {
            return;
        }

        relocatingToSleepSpot = false;
        targetPlayer = player;
        targetLostTimer = targetMemorySeconds;
        AlertGroup();
        // An attack or hurt reaction already in progress is not interrupted. The new target and
        // memory still stay for when it ends.
        if (locustState == LocustState.Attack || (UsesHurtState && locustState == LocustState.Hurt))
        {
            return;
        }

        InterruptSleepForTarget();
        SetState(LocustState.Chase);
    }

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        // Only noises with loudness of at least 0.65 count, and only while idle, waking or
        // wandering. The locust then walks toward the noise through a single-candidate path query.
        if (!IsOwner || isEnemyDead || noiseLoudness < 0.65f || locustState == LocustState.Sleep || locustState == LocustState.Investigate || locustState == LocustState.Chase || locustState == LocustState.Attack || (UsesHurtState && locustState == LocustState.Hurt))
        {
            return;
        }

        relocatingToSleepSpot = false;
        SetState(LocustState.Wander);
        StartMovementPathTask(LocustState.Wander, noisePosition);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // The hit sound flag is always passed as false. Health is lowered only on the owner, and
        // reaching 0 or less kills the locust there.
        base.HitEnemy(force, playerWhoHit, false, hitID);

        if (isEnemyDead || !IsOwner)
        {
            return;
        }

        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
            return;
        }

        OnLocustHit(playerWhoHit);
    }

    public override void KillEnemy(bool destroy = false)
    {
        // The position is captured before base.KillEnemy, because the body investigation alert
        // uses where the locust died.
        Vector3 bodyPosition = transform.position;
        CancelPathTasks();
        StopBaseAnimation();
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        targetPlayer = null;
        if (bodyCollider != null)
        {
            bodyCollider.enabled = false;
        }
        this.Stop(ref idleGlowRoutine);

        base.KillEnemy(destroy);
        if (!destroy)
        {
            // The die clip uses state None, so neither the isEnemyDead guard nor the
            // state-mismatch check in the animation routine cancels it.
            StartBaseAnimation(LocustState.None, "die", dieAnimationSeconds, AnimationPlayback.Timed, restart: true, 0f);
            if (locustLight != null || deadFlickerMeshRenderers.Length > 0)
            {
                this.Restart(ref deadVisualFlickerRoutine, FlickerDeadVisuals());
            }

            // Only the owner sends one nearby living locust to inspect the body, so this does not
            // repeat on every client.
            if (IsOwner)
            {
                AlertLocustsToBody(bodyPosition);
            }
        }
    }

    public override Transform GetRadarHeadTransform()
    {
        return eye;
    }

    /// <summary>
    /// Runs once the hurt animation reports it is finished. A visible target leads to Chase.
    /// Otherwise the locust goes back to its earlier state, except that a locust hurt in its sleep
    /// comes back as Idle, not asleep.
    /// </summary>
    protected virtual void UpdateHurt()
    {
        if (!baseAnimationFinished)
        {
            return;
        }

        if (targetPlayer != null && PlayerIsTargetable(targetPlayer))
        {
            SetState(LocustState.Chase);
            return;
        }

        SetState(stateBeforeHurt == LocustState.Sleep ? LocustState.Idle : stateBeforeHurt);
    }

    /// <summary>
    /// Subclasses with a hurt state always play the reaction. Other subclasses wake only if they
    /// were asleep and no player hit them, and chase the player who hit them unless they are
    /// already attacking.
    /// </summary>
    protected virtual void OnLocustHit(PlayerControllerB playerWhoHit)
    {
        if (UsesHurtState)
        {
            if (playerWhoHit != null)
            {
                targetPlayer = playerWhoHit;
                targetLostTimer = targetMemorySeconds;
            }

            if (locustState != LocustState.Hurt)
            {
                stateBeforeHurt = locustState;
            }
            SetState(LocustState.Hurt);
            return;
        }

        // A hit with no player wakes a sleeping locust through its wake animation. A hit from a
        // player skips the wake and goes into Chase below.
        if (locustState == LocustState.Sleep && playerWhoHit == null)
        {
            SetState(LocustState.Wake);
        }

        if (playerWhoHit == null)
        {
            return;
        }

        targetPlayer = playerWhoHit;
        targetLostTimer = targetMemorySeconds;
        InterruptSleepForTarget();
        if (locustState != LocustState.Attack)
        {
            SetState(LocustState.Chase);
        }
    }

    protected virtual void OnLeavingIdle()
    {
    }

    /// <summary>
    /// Chase cancels any pending path query and runs at runSpeed. The idle clip plays until
    /// DoChaseInterval sees real movement and switches to run.
    /// </summary>
    protected virtual void ApplyChaseState(bool restartAnimation)
    {
        CancelPathTasks();
        agent.speed = runSpeed;
        agent.isStopped = false;
        moveTowardsDestination = true;
        StartBaseAnimation(LocustState.Chase, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restartAnimation, 0f);
    }

    /// <summary>
    /// Attack and hurt stand still and play Event clips, so only the animation event handlers end
    /// them.
    /// </summary>
    protected virtual void ApplyAttackState()
    {
        CancelPathTasks();
        agent.isStopped = true;
        moveTowardsDestination = false;
        StartBaseAnimation(LocustState.Attack, "attack", 0f, AnimationPlayback.Event, restart: true, 0f);
    }

    protected virtual void ApplyHurtState()
    {
        CancelPathTasks();
        agent.isStopped = true;
        moveTowardsDestination = false;
        StartBaseAnimation(LocustState.Hurt, "hurt", 0f, AnimationPlayback.Event, restart: true, 0f);
    }

    /// <summary>
    /// Applies damage at most once per attack, and only on the owner. attackDamageDone is reset in
    /// DoChaseInterval before each new attack.
    /// </summary>
    internal void AttackHitFromAnimationEvent()
    {
        if (!IsOwner || isEnemyDead || locustState != LocustState.Attack || attackDamageDone)
        {
            return;
        }

        attackDamageDone = true;
        OnAttackAnimationHit();
    }

    protected virtual void OnAttackAnimationHit()
    {
    }

    internal void AttackFinishedFromAnimationEvent()
    {
        if (isEnemyDead || locustState != LocustState.Attack)
        {
            return;
        }

        OnAttackAnimationFinished();
    }

    /// <summary>
    /// Starts the cooldown and marks the animation finished. The subclass's UpdateAttack decides
    /// what happens next.
    /// </summary>
    protected virtual void OnAttackAnimationFinished()
    {
        attackCooldownTimer = AttackCooldownSeconds;
        baseAnimationActive = false;
        baseAnimationFinished = true;
    }

    internal void HurtFinishedFromAnimationEvent()
    {
        if (isEnemyDead || locustState != LocustState.Hurt)
        {
            return;
        }

        baseAnimationActive = false;
        baseAnimationFinished = true;
    }

    /// <summary>
    /// Event-driven end of the wake clip. All clients mark it finished, but only the owner moves to
    /// Idle, and that change reaches the others by RPC.
    /// </summary>
    internal void WakeFinishedFromAnimationEvent()
    {
        if (isEnemyDead || locustState != LocustState.Wake)
        {
            return;
        }

        baseAnimationActive = false;
        baseAnimationFinished = true;
        if (IsOwner)
        {
            SetState(LocustState.Idle);
        }
    }

    internal void HurtSoundFromAnimationEvent()
    {
        var audioProfile = AudioProfile;
        AudioClip hurtClip = null;
        if (audioProfile != null)
        {
            hurtClip = audioProfile.hurt;
        }
        if (!isEnemyDead)
        {
            AudioTools.PlayOneShot(creatureVoice, hurtClip);
        }
    }

    internal void SawSoundFromAnimationEvent()
    {
        if (!isEnemyDead)
        {
            OnSawSoundFromAnimationEvent();
        }
    }

    protected virtual void OnSawSoundFromAnimationEvent()
    {
    }

    /// <summary>
    /// Plays on 10% of the idle clip's events, and only when an idle clip exists. It turns the
    /// light on and swells the glow for the length of the clip.
    /// </summary>
    internal void IdleSoundFromAnimationEvent()
    {
        if (isEnemyDead || locustState != LocustState.Idle || UnityEngine.Random.value >= 0.1f)
        {
            return;
        }

        var audioProfile = AudioProfile;
        AudioClip idleClip = null;
        if (audioProfile != null)
        {
            idleClip = audioProfile.idle;
        }
        if (idleClip == null)
        {
            return;
        }

        AudioTools.PlayOneShot(creatureVoice, idleClip);
        if (locustLight != null)
        {
            locustLight.enabled = true;
        }
        if (locustLight != null || deadFlickerMeshRenderers.Length > 0)
        {
            this.Restart(ref idleGlowRoutine, GlowForIdleSound(idleClip.length));
        }
    }

    /// <summary>
    /// Ignored until the investigate clip has really started, so an event from the earlier idle
    /// loop cannot end the investigation.
    /// </summary>
    internal void InvestigateFinishedFromAnimationEvent()
    {
        if (isEnemyDead || locustState != LocustState.Investigate || !investigateAnimationStarted)
        {
            return;
        }

        baseAnimationActive = false;
        baseAnimationFinished = true;
        if (IsOwner)
        {
            SetState(LocustState.Idle);
        }
    }

    /// <summary>
    /// Clears any walk-to-sleep plan and then picks a wander target, which may fall back to Idle or
    /// a walk home.
    /// </summary>
    protected void BeginWander()
    {
        relocatingToSleepSpot = false;
        SetState(LocustState.Wander);
        ChooseWanderDestination();
    }

    private bool CanWakeFromExternalStimulus()
    {
        return IsOwner && !isEnemyDead && locustState != LocustState.Chase && locustState != LocustState.Attack
            && (!UsesHurtState || locustState != LocustState.Hurt);
    }

    /// <summary>
    /// Only stops the sleep or wake clip. The caller's SetState then plays the new state's
    /// animation.
    /// </summary>
    protected void InterruptSleepForTarget()
    {
        if (locustState != LocustState.Sleep && locustState != LocustState.Wake)
        {
            return;
        }

        StopBaseAnimation();
    }

    /// <summary>
    /// Walks when the agent has a path and moves faster than 0.2 units per second (a squared speed
    /// above 0.04). Otherwise it shows idle. Because restart is false, repeated calls do not
    /// restart a clip that is already playing.
    /// </summary>
    protected void StartTravelAnimation(LocustState animationState)
    {
        if (!agent.pathPending && agent.velocity.sqrMagnitude > 0.04f)
        {
            StartBaseAnimation(animationState, "walk", 1f, AnimationPlayback.Loop, restart: false, 0f);
            return;
        }

        StartBaseAnimation(animationState, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
    }

    /// <summary>
    /// Single-target form of the path query: one position with a score of 0.
    /// </summary>
    private void StartMovementPathTask(LocustState pathState, Vector3 position)
    {
        movementPathPositions.Clear();
        movementPathScores.Clear();
        movementPathPositions.Add(position);
        movementPathScores.Add(0f);
        StartMovementPathTask(pathState);
    }

    /// <summary>
    /// Stops the agent while the query runs. ProcessMovementPathTask restarts movement when a
    /// result arrives, or falls back to Idle.
    /// </summary>
    private void StartMovementPathTask(LocustState pathState)
    {
        if (movementPathPositions.Count == 0)
        {
            return;
        }

        movementPathTask.Dispose();
        movementPathRequested = true;
        movementPathRequestTimer = 0f;
        movementPathState = pathState;
        agent.isStopped = true;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        movementPathTask.StartPathTask(agent, agent.GetPathOrigin(), movementPathPositions);
    }

    /// <summary>
    /// Handles the pending path query. It waits up to 1.25 s, counted in AI intervals, then gives
    /// up and goes to Idle. A result for a state the locust has already left is thrown away.
    /// Otherwise it picks the best reachable candidate and walks to it.
    /// </summary>
    private void ProcessMovementPathTask()
    {
        if (!movementPathRequested)
        {
            return;
        }

        if (!movementPathTask.IsComplete)
        {
            movementPathRequestTimer += AIIntervalTime;
            if (movementPathRequestTimer <= 1.25f)
            {
                return;
            }

            movementPathTask.Dispose();
            movementPathPositions.Clear();
            movementPathScores.Clear();
            movementPathRequested = false;
            movementPathRequestTimer = 0f;
            movementPathState = LocustState.None;
            SetState(LocustState.Idle);
            return;
        }

        movementPathRequested = false;
        movementPathRequestTimer = 0f;
        var requestedState = movementPathState;
        movementPathState = LocustState.None;
        if (locustState != requestedState)
        {
            movementPathTask.Dispose();
            movementPathPositions.Clear();
            movementPathScores.Clear();
            return;
        }

        int bestIndex = -1;
        float bestScore = float.MinValue;
        for (int i = 0; i < movementPathPositions.Count; i++)
        {
            if (!movementPathTask.PathSucceeded(i))
            {
                continue;
            }

            // Each successful candidate scores its preset value minus 0.05 per unit of path
            // length. For example, a candidate scored 110 with a 20-unit path gets 109, which
            // beats one scored 109.5 with a 30-unit path (108).
            float score = movementPathScores[i] - (movementPathTask.GetPathLength(i) * 0.05f);
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            bestIndex = i;
        }

        SmartPathDestination? bestDestination = bestIndex < 0 ? null : movementPathTask.GetResult(bestIndex);
        movementPathTask.Dispose();
        movementPathPositions.Clear();
        movementPathScores.Clear();
        if (bestDestination.HasValue)
        {
            GoToSmartPathDestination(bestDestination.Value);
            return;
        }

        // No candidate could be reached, so the locust idles.
        SetState(LocustState.Idle);
    }

    /// <summary>
    /// Snaps the path result to the navmesh within 2 units and sets it as the destination, then
    /// shows the travel animation for the current state.
    /// </summary>
    public void GoToSmartPathDestination(in SmartPathDestination pathDestination)
    {
        if (RoundManager.Instance == null)
        {
            return;
        }

        agent.isStopped = false;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        Vector3 snappedPosition = RoundManager.Instance.GetNavMeshPosition(pathDestination.Position, RoundManager.Instance.navHit, 2f, agentMask);
        SetDestinationToPosition(snappedPosition);
        StartTravelAnimation(locustState);
    }

    /// <summary>
    /// Casts from the eye to the player's center, ignoring triggers. Any hit that is not on this
    /// locust's own hierarchy counts as blocking. The closest-hit tracking does not change the
    /// result; it only matters whether a non-self hit exists.
    /// </summary>
    protected bool IsTargetBlockedByWall(PlayerControllerB player)
    {
        Vector3 toTarget = GetPlayerCenter(player) - eye.position;
        float distance = toTarget.magnitude;
        if (distance <= 0.001f)
        {
            return false;
        }

        int hitCount = Physics.RaycastNonAlloc(eye.position, toTarget / distance, sightHits, distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        float closestDistance = float.MaxValue;
        Transform closestTransform = null;
        for (int i = 0; i < hitCount; i++)
        {
            var hit = sightHits[i];
            if (hit.collider == null || hit.transform.IsChildOf(transform) || hit.distance >= closestDistance)
            {
                continue;
            }

            closestDistance = hit.distance;
            closestTransform = hit.transform;
        }

        return closestTransform != null;
    }

    protected bool HasSightToTarget(PlayerControllerB player)
    {
        return !IsTargetBlockedByWall(player);
    }

    /// <summary>
    /// Checks that direction lies within angleDegrees of forward, with forward taken to be unit
    /// length. It compares the dot product with the cosine of the angle times the length of
    /// direction, which avoids normalizing. For example, at 70 degrees (cos ≈ 0.342) a point 10
    /// units away passes when its forward component is at least 3.42. Near-zero directions always
    /// pass.
    /// </summary>
    protected bool IsWithinAngle(Vector3 forward, Vector3 direction, float angleDegrees)
    {
        float directionMagnitudeSquared = direction.sqrMagnitude;
        if (directionMagnitudeSquared <= 0.0001f)
        {
            return true;
        }

        float dot = Vector3.Dot(forward, direction);
        float threshold = Mathf.Cos(angleDegrees * Mathf.Deg2Rad);
        return dot >= threshold * Mathf.Sqrt(directionMagnitudeSquared);
    }

    /// <summary>
    /// Aims 0.15 units below the player's camera, which is used as the body center for sight and
    /// distance checks.
    /// </summary>
    protected Vector3 GetPlayerCenter(PlayerControllerB player)
    {
        return player.gameplayCamera.transform.position - Vector3.up * 0.15f;
    }

    /// <summary>
    /// Turns only around the vertical axis, limited to degreesPerSecond × deltaTime per call. A
    /// target standing on the locust leaves the rotation unchanged.
    /// </summary>
    protected void RotateToward(Vector3 worldPosition, float degreesPerSecond, float deltaTime)
    {
        Vector3 direction = worldPosition - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        Quaternion desiredRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, desiredRotation, degreesPerSecond * deltaTime);
    }

    protected void FaceTarget(Vector3 worldPosition)
    {
        Vector3 direction = worldPosition - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
    }

    /// <summary>
    /// Setting the same state again reapplies it without restarting its animation and sends no RPC.
    /// A real change calls OnLeavingIdle for any target that is not Idle, including moves between
    /// two non-idle states. A server owner then sends the state to the other clients, while a
    /// client owner routes it through the server.
    /// </summary>
    protected void SetState(LocustState nextState)
    {
        if (isEnemyDead)
        {
            return;
        }

        if (locustState == nextState)
        {
            ApplyState(nextState, restartAnimation: false);
            return;
        }

        if (nextState != LocustState.Idle)
        {
            OnLeavingIdle();
        }
        locustState = nextState;
        ApplyState(nextState, restartAnimation: true);
        if (IsServer)
        {
            SyncStateClientRpc((int)nextState);
        }
        else
        {
            SyncStateServerRpc((int)nextState);
        }
    }

    /// <summary>
    /// Plays animationName on the base layer in one of the playback modes. A non-restart call
    /// matching the current clip does nothing, and a missing animator, layer or state clears the
    /// animation instead. Loop plays at once. Timed crossfades only when replacing a different
    /// clip. Event always crossfades. BaseAnimationRoutine then tracks timing and cancellation.
    /// </summary>
    protected void StartBaseAnimation(LocustState animationState, string animationName, float animationSeconds, AnimationPlayback playback, bool restart, float normalizedStart)
    {
        // After death, only clips tagged with state None may start, and that is how the die clip
        // gets through.
        if (isEnemyDead && animationState != LocustState.None)
        {
            return;
        }

        if (!restart && baseAnimationActive && baseAnimationState == animationState && baseAnimationName == animationName && baseAnimationPlayback == playback)
        {
            return;
        }

        if (creatureAnimator == null || baseAnimationLayer < 0 || baseAnimationLayer >= creatureAnimator.layerCount || string.IsNullOrEmpty(animationName))
        {
            ClearBaseAnimation();
            return;
        }

        // Animator full-path hash in the form "LayerName.clip". For example, a layer called "Base
        // Layer" with the clip "walk" hashes "Base Layer.walk".
        int stateHash = Animator.StringToHash(creatureAnimator.GetLayerName(baseAnimationLayer) + "." + animationName);
        if (!creatureAnimator.HasState(baseAnimationLayer, stateHash))
        {
            ClearBaseAnimation();
            return;
        }

        string previousAnimationName = baseAnimationName;
        bool canCrossFade = playback != AnimationPlayback.Loop && animationCrossFadeSeconds > 0f && !string.IsNullOrEmpty(previousAnimationName) && previousAnimationName != animationName;
        baseAnimationActive = true;
        baseAnimationFinished = false;
        baseAnimationState = animationState;
        baseAnimationName = animationName;
        baseAnimationHash = stateHash;
        baseAnimationSeconds = animationSeconds;
        // normalizedStart is clamped to 0..1 and turned into seconds. For example, 0.5 on a 4 s
        // clip starts the elapsed count at 2 s.
        baseAnimationElapsedSeconds = Mathf.Clamp01(normalizedStart) * animationSeconds;
        baseAnimationCrossFadeTimer = animationCrossFadeSeconds;
        baseAnimationPlayback = playback;
        creatureAnimator.speed = 1f;
        if (playback == AnimationPlayback.Loop)
        {
            baseAnimationCrossFadeTimer = 0f;
            creatureAnimator.Play(baseAnimationHash, baseAnimationLayer, Mathf.Clamp01(normalizedStart));
        }
        else if (playback == AnimationPlayback.Timed)
        {
            baseAnimationCrossFadeTimer = 0f;
            if (canCrossFade)
            {
                creatureAnimator.CrossFadeInFixedTime(baseAnimationHash, animationCrossFadeSeconds, baseAnimationLayer, Mathf.Clamp01(normalizedStart));
            }
            else
            {
                creatureAnimator.Play(baseAnimationHash, baseAnimationLayer, Mathf.Clamp01(normalizedStart));
            }
        }
        else
        {
            creatureAnimator.CrossFadeInFixedTime(baseAnimationHash, animationCrossFadeSeconds, baseAnimationLayer, 0f);
        }
        this.Restart(ref baseAnimationRoutine, BaseAnimationRoutine());
    }

    protected void StopBaseAnimation()
    {
        this.Stop(ref baseAnimationRoutine);
        ClearBaseAnimation();
    }

    /// <summary>
    /// Nudges a wander target toward nearby same-side locusts, and away from any that are too
    /// close, so groups loosely cluster. Neighbours count if they are within 12 units horizontally
    /// and within the height tolerance. Once five or more are active, locusts whose index is a
    /// multiple of 5 skip the blend.
    /// </summary>
    protected Vector3 BlendLocustDestination(Vector3 destination)
    {
        if (RoundManager.Instance == null)
        {
            return destination;
        }
        if (ActiveLocustCount >= 5 && thisEnemyIndex % 5 == 0)
        {
            return destination;
        }

        Vector3 roughCenter = Vector3.zero;
        Vector3 spacingOffset = Vector3.zero;
        Vector3 currentPosition = transform.position;
        int nearbyCount = 0;
        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            EnemyAI enemy = RoundManager.Instance.SpawnedEnemies[i];
            if (enemy == null || enemy == this || enemy.isEnemyDead)
            {
                continue;
            }

            if (enemy is not LocustEnemyBase locust || locust.isOutside != isOutside)
            {
                continue;
            }

            Vector3 toEnemy = locust.transform.position - currentPosition;
            if (Mathf.Abs(toEnemy.y) > safeSpaceHeightTolerance)
            {
                continue;
            }

            toEnemy.y = 0f;
            float enemyDistanceSquared = toEnemy.sqrMagnitude;
            if (enemyDistanceSquared > 12f * 12f)
            {
                continue;
            }

            // With the default sleepSpacing of 4.5 this is 7.2. A neighbour 5 units away pushes
            // the offset 2.2 units directly away from it.
            float minimumSpacing = sleepSpacing * 1.6f;
            if (enemyDistanceSquared > 0.01f && enemyDistanceSquared < minimumSpacing * minimumSpacing)
            {
                float enemyDistance = Mathf.Sqrt(enemyDistanceSquared);
                spacingOffset -= (toEnemy / enemyDistance) * (minimumSpacing - enemyDistance);
            }

            roughCenter += locust.transform.position;
            nearbyCount++;
        }

        if (nearbyCount == 0)
        {
            return destination;
        }

        roughCenter /= nearbyCount;
        roughCenter.y = destination.y;
        // The relaxed point is the midpoint of the target and the group center plus 70% of the
        // spacing push, and only 20% of that shift is applied. For example, a target at (10,0,0)
        // with the center at the origin and no push gives (5,0,0), so the result is (9,0,0).
        Vector3 relaxed = (destination + roughCenter) * 0.5f + spacingOffset * 0.7f;
        relaxed.y = destination.y;
        return Vector3.Lerp(destination, relaxed, 0.2f);
    }

    /// <summary>
    /// With the default tolerance, a player more than 1.15 units above or below the locust cannot
    /// be attacked.
    /// </summary>
    protected virtual bool CanAttackTargetAtCurrentHeight(PlayerControllerB player)
    {
        return Mathf.Abs(player.transform.position.y - transform.position.y) <= attackHeightTolerance;
    }

    /// <summary>
    /// Range is checked flat on the ground plane, with height checked separately. An AttackRange of
    /// 0 only passes a player at the same horizontal position.
    /// </summary>
    protected bool IsInAttackRange(PlayerControllerB player)
    {
        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        return toPlayer.sqrMagnitude <= AttackRange * AttackRange && CanAttackTargetAtCurrentHeight(player);
    }

    /// <summary>
    /// For subclasses that hold range, a locust cooling down while in range and in sight stops and
    /// turns in place, instead of running into the player.
    /// </summary>
    protected virtual bool ShouldHoldChasePosition(PlayerControllerB player)
    {
        return HoldsAttackRangeDuringCooldown
            && attackCooldownTimer > 0f
            && IsInAttackRange(player)
            && HasSightToTarget(player);
    }

    /// <summary>
    /// An attack needs a finished cooldown, a target in range and at a reachable height, within
    /// AttackAngleDegrees of facing, and with clear sight.
    /// </summary>
    protected virtual bool CanStartAttack(PlayerControllerB player, Vector3 flatDirectionToPlayer)
    {
        return attackCooldownTimer <= 0f
            && IsInAttackRange(player)
            && IsWithinAngle(transform.forward, flatDirectionToPlayer, AttackAngleDegrees)
            && HasSightToTarget(player);
    }

    protected virtual void OnStartingAttack(PlayerControllerB player)
    {
    }

    protected virtual Vector3 GetChaseDestination(PlayerControllerB player)
    {
        return player.transform.position;
    }

    protected virtual bool MoveToCurrentTarget()
    {
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer))
        {
            return false;
        }

        agent.isStopped = false;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        SetDestinationToPosition(GetChaseDestination(targetPlayer));
        return true;
    }

    protected bool HasTargetToChase()
    {
        return targetPlayer != null && PlayerIsTargetable(targetPlayer);
    }

    /// <summary>
    /// Tries things in order: lose an untargetable player, start an attack, hold position during
    /// cooldown, and otherwise run at the player. The run or idle clip follows the agent's real
    /// speed (above 0.2 units per second means run).
    /// </summary>
    protected virtual void DoChaseInterval()
    {
        if (targetPlayer == null)
        {
            SetState(LocustState.Idle);
            return;
        }

        if (!PlayerIsTargetable(targetPlayer))
        {
            targetPlayer = null;
            SetState(LocustState.Idle);
            return;
        }

        Vector3 flatDirectionToPlayer = targetPlayer.transform.position - transform.position;
        flatDirectionToPlayer.y = 0f;
        if (CanStartAttack(targetPlayer, flatDirectionToPlayer))
        {
            attackDamageDone = false;
            OnStartingAttack(targetPlayer);
            SetState(LocustState.Attack);
            return;
        }

        if (ShouldHoldChasePosition(targetPlayer))
        {
            agent.isStopped = true;
            moveTowardsDestination = false;
            RotateToward(targetPlayer.transform.position, 360f, AIIntervalTime);
            StartBaseAnimation(LocustState.Chase, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
            return;
        }

        agent.speed = runSpeed;
        agent.isStopped = false;
        moveTowardsDestination = true;
        MoveToCurrentTarget();
        if (!agent.pathPending && agent.velocity.sqrMagnitude > 0.04f)
        {
            StartBaseAnimation(LocustState.Chase, "run", 1f, AnimationPlayback.Loop, restart: false, 0f);
        }
        else
        {
            StartBaseAnimation(LocustState.Chase, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
        }
    }

    /// <summary>
    /// A vertical gap beyond the tolerance always sends the locust home. Horizontally it uses
    /// safeSpaceRange + 1, a unit more than IsNearSafeSpace allows. With the defaults, a locust
    /// between 18 and 19 units out is neither sent home nor counted as near home.
    /// </summary>
    private bool ShouldReturnHome()
    {
        if (!GroupHomeSet)
        {
            return false;
        }

        Vector3 offset = transform.position - GroupHomePosition;
        if (Mathf.Abs(offset.y) > safeSpaceHeightTolerance)
        {
            return true;
        }

        offset.y = 0f;
        float maximumRestDistance = safeSpaceRange + 1f;
        return offset.sqrMagnitude > maximumRestDistance * maximumRestDistance;
    }

    /// <summary>
    /// Sleep needs no player seen by the group within safeSleepSeconds (20 s by default), no
    /// sleeping same-side locust within sleepSpacing horizontally on roughly the same level, and
    /// this locust inside the home area.
    /// </summary>
    private bool IsSafeToSleep()
    {
        if (!GroupHomeSet || Time.time - LastGroupPlayerSeenTime < safeSleepSeconds || RoundManager.Instance == null)
        {
            return false;
        }

        float minimumSpacingSquared = sleepSpacing * sleepSpacing;
        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            if (RoundManager.Instance.SpawnedEnemies[i] is not LocustEnemyBase locust || locust == this || locust.isEnemyDead || locust.isOutside != isOutside)
            {
                continue;
            }

            if (locust.locustState != LocustState.Sleep)
            {
                continue;
            }

            Vector3 offset = locust.transform.position - transform.position;
            if (Mathf.Abs(offset.y) > safeSpaceHeightTolerance)
            {
                continue;
            }

            offset.y = 0f;
            if (offset.sqrMagnitude < minimumSpacingSquared)
            {
                return false;
            }
        }

        return IsNearSafeSpace(transform.position);
    }

    /// <summary>
    /// Walks to this locust's own rest spot near home. If snapping to the navmesh lands on a
    /// different level from home, it heads to the home point instead.
    /// </summary>
    private void SetHomeDestination()
    {
        Vector3 restTarget = GroupHomePosition + safeRestOffset;
        Vector3 restDestination = RoundManager.Instance.GetNavMeshPosition(restTarget, RoundManager.Instance.navHit, 3f, agentMask);
        Vector3 restPathTarget = Mathf.Abs(restDestination.y - GroupHomePosition.y) <= safeSpaceHeightTolerance ? restDestination : GroupHomePosition;
        StartMovementPathTask(LocustState.Wander, restPathTarget);
    }

    private bool IsNearSafeSpace(Vector3 position)
    {
        if (!GroupHomeSet)
        {
            return false;
        }

        Vector3 offset = position - GroupHomePosition;
        if (Mathf.Abs(offset.y) > safeSpaceHeightTolerance)
        {
            return false;
        }

        offset.y = 0f;
        return offset.sqrMagnitude <= safeSpaceRange * safeSpaceRange;
    }

    /// <summary>
    /// Uses the same test as IsNearSafeSpace but with bodyInvestigationRange (30 by default), so a
    /// death farther from home than that draws no one.
    /// </summary>
    private bool IsNearBodyInvestigationRange(Vector3 position)
    {
        if (!GroupHomeSet)
        {
            return false;
        }

        Vector3 offset = position - GroupHomePosition;
        if (Mathf.Abs(offset.y) > safeSpaceHeightTolerance)
        {
            return false;
        }

        offset.y = 0f;
        return offset.sqrMagnitude <= bodyInvestigationRange * bodyInvestigationRange;
    }

    /// <summary>
    /// Sends only the first eligible same-side locust in the spawned-enemy list to inspect.
    /// Eligible means owned here, alive, and sleeping, waking, idling or wandering. It walks to a
    /// point 1.25 units from the body on its own side, or in a random direction if it stands on the
    /// body.
    /// </summary>
    private void AlertLocustsToBody(Vector3 bodyPosition)
    {
        if (!IsNearBodyInvestigationRange(bodyPosition) || RoundManager.Instance == null)
        {
            return;
        }

        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            if (RoundManager.Instance.SpawnedEnemies[i] is not LocustEnemyBase locust || locust == this || !locust.IsOwner || locust.isEnemyDead || locust.isOutside != isOutside)
            {
                continue;
            }

            if (locust.locustState is not (LocustState.Sleep or LocustState.Wake or LocustState.Idle or LocustState.Wander))
            {
                continue;
            }

            locust.CancelPathTasks();
            locust.targetPlayer = null;
            locust.targetLostTimer = 0f;
            locust.investigateAnimationStarted = false;
            locust.investigateAnimationDelayTimer = 0f;
            locust.agent.speed = locust.walkSpeed;
            Vector3 awayFromBody = locust.transform.position - bodyPosition;
            awayFromBody.y = 0f;
            if (awayFromBody.sqrMagnitude <= 0.01f)
            {
                Vector2 randomDirection = UnityEngine.Random.insideUnitCircle.normalized;
                awayFromBody = new Vector3(randomDirection.x, 0f, randomDirection.y);
            }

            Vector3 inspectionTarget = bodyPosition + awayFromBody.normalized * 1.25f;
            Vector3 inspectionDestination = RoundManager.Instance.GetNavMeshPosition(inspectionTarget, RoundManager.Instance.navHit, 5f, locust.agentMask);
            locust.StopBaseAnimation();
            locust.SetState(LocustState.Investigate);
            locust.StartMovementPathTask(LocustState.Investigate, inspectionDestination);
            return;
        }
    }

    /// <summary>
    /// Refreshes the side's seen-time, which holds off safe sleep, and wakes every sleeping
    /// same-side locust owned on this client. Waking does not pass on the target.
    /// </summary>
    private void AlertGroup()
    {
        LastGroupPlayerSeenTime = Time.time;
        if (RoundManager.Instance == null)
        {
            return;
        }

        for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
        {
            if (RoundManager.Instance.SpawnedEnemies[i] is not LocustEnemyBase locust || locust == this || locust.isOutside != isOutside)
            {
                continue;
            }

            locust.WakeFromGroupAlert();
        }
    }

    private void WakeFromGroupAlert()
    {
        if (!IsOwner || isEnemyDead || locustState != LocustState.Sleep)
        {
            return;
        }

        SetState(LocustState.Wake);
    }

    /// <summary>
    /// Skipped while sleeping, waking, attacking or hurt. A visible current target refreshes memory
    /// and forces Chase. Otherwise the closest visible player becomes the target. With nothing
    /// seen, memory runs down per interval, and after targetMemorySeconds (3 s) the target is
    /// dropped and a chasing locust goes back to Idle.
    /// </summary>
    private void UpdateTargetMemory()
    {
        if (isEnemyDead || locustState == LocustState.Sleep || locustState == LocustState.Wake || locustState == LocustState.Attack || (UsesHurtState && locustState == LocustState.Hurt))
        {
            return;
        }

        if (targetPlayer != null && PlayerIsTargetable(targetPlayer) && IsTargetVisible(targetPlayer, seekingRange))
        {
            relocatingToSleepSpot = false;
            targetLostTimer = targetMemorySeconds;
            AlertGroup();
            if (locustState != LocustState.Chase)
            {
                SetState(LocustState.Chase);
            }
            return;
        }

        PlayerControllerB visibleTarget = FindVisibleTarget(seekingRange);
        if (visibleTarget != null)
        {
            relocatingToSleepSpot = false;
            targetPlayer = visibleTarget;
            targetLostTimer = targetMemorySeconds;
            AlertGroup();
            InterruptSleepForTarget();
            if (locustState != LocustState.Chase)
            {
                SetState(LocustState.Chase);
            }
            return;
        }

        if (targetPlayer == null)
        {
            return;
        }

        targetLostTimer -= AIIntervalTime;
        if (targetLostTimer > 0f && targetPlayer != null && PlayerIsTargetable(targetPlayer))
        {
            return;
        }

        targetPlayer = null;
        if (locustState == LocustState.Chase)
        {
            SetState(LocustState.Idle);
        }
    }

    /// <summary>
    /// Counts down the sleep length picked in DoIdleInterval, then plays the wake clip.
    /// </summary>
    private void DoSleepInterval()
    {
        sleepTimer -= AIIntervalTime;
        if (sleepTimer <= 0f)
        {
            SetState(LocustState.Wake);
        }
    }

    /// <summary>
    /// A target leads to Chase, and being away from home leads to a walk back. Otherwise, once
    /// idleTimer runs out, the locust either walks to its rest spot to sleep (always when safe, and
    /// otherwise with sleepChance, 6% by default) or wanders.
    /// </summary>
    private void DoIdleInterval()
    {
        if (HasTargetToChase())
        {
            relocatingToSleepSpot = false;
            SetState(LocustState.Chase);
            return;
        }

        if (ShouldReturnHome())
        {
            BeginWander();
            return;
        }

        idleTimer -= AIIntervalTime;
        if (idleTimer <= 0f)
        {
            if (IsSafeToSleep() || UnityEngine.Random.value < sleepChance)
            {
                // The bounds are floored at 45 and 90, so with the defaults of 10 and 26 the sleep
                // lasts 45 to 90 s.
                sleepTimer = UnityEngine.Random.Range(Mathf.Max(minSleepTime, 45f), Mathf.Max(maxSleepTime, 90f));
                relocatingToSleepSpot = true;
                SetState(LocustState.Wander);
                SetHomeDestination();
            }
            else
            {
                BeginWander();
            }
        }
    }

    private void DoWanderInterval()
    {
        if (HasTargetToChase())
        {
            relocatingToSleepSpot = false;
            SetState(LocustState.Chase);
            return;
        }

        // While a path query is pending, it only refreshes the travel animation.
        if (movementPathRequested)
        {
            StartTravelAnimation(LocustState.Wander);
            return;
        }

        // Arrival means within the stopping distance plus 0.35 units. A walk-to-sleep ends in
        // Sleep, and any other walk ends in Idle.
        float arrivalDistance = agent.stoppingDistance + 0.35f;
        if (!agent.pathPending && (transform.position - destination).sqrMagnitude <= arrivalDistance * arrivalDistance)
        {
            if (relocatingToSleepSpot)
            {
                relocatingToSleepSpot = false;
                SetState(LocustState.Sleep);
            }
            else
            {
                SetState(LocustState.Idle);
            }
            return;
        }

        StartTravelAnimation(LocustState.Wander);
    }

    /// <summary>
    /// After walking to the inspection point, the locust stands idle for at least 0.5 s of AI
    /// intervals, then plays the investigate clip once and tells the other clients to play it too.
    /// The return to Idle comes from the clip's end event, or from this check on the finished flag.
    /// </summary>
    private void DoInvestigateInterval()
    {
        if (HasTargetToChase())
        {
            relocatingToSleepSpot = false;
            SetState(LocustState.Chase);
            return;
        }

        if (movementPathRequested)
        {
            StartTravelAnimation(LocustState.Investigate);
            return;
        }

        if (!investigateAnimationStarted)
        {
            float arrivalDistance = agent.stoppingDistance + 0.35f;
            if (!agent.pathPending && (transform.position - destination).sqrMagnitude <= arrivalDistance * arrivalDistance)
            {
                agent.isStopped = true;
                moveTowardsDestination = false;
                investigateAnimationDelayTimer += AIIntervalTime;
                StartBaseAnimation(LocustState.Investigate, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
                if (investigateAnimationDelayTimer < 0.5f)
                {
                    return;
                }

                investigateAnimationStarted = true;
                StartBaseAnimation(LocustState.Investigate, "investigate", 0f, AnimationPlayback.Event, restart: true, 0f);
                SyncInvestigateAnimationClientRpc();
            }
            else
            {
                investigateAnimationDelayTimer = 0f;
                StartTravelAnimation(LocustState.Investigate);
            }
        }
        else if (baseAnimationFinished)
        {
            SetState(LocustState.Idle);
        }
    }

    /// <summary>
    /// Samples up to 8 random AI nodes, which can repeat. Each node must be on the home's level and
    /// within safeSpaceRange of home. When returning home, only nodes closer to home than the
    /// locust count, and the closest scores best. Otherwise nodes must lie 4 to 18 units from the
    /// locust, with farther ones favoured plus up to 36 points of random bonus.
    /// </summary>
    private void ChooseWanderDestination()
    {
        if (allAINodes == null || allAINodes.Length == 0)
        {
            if (loggedMissingNodes.Add(EnemyLogName))
            {
                Log.Warn($"{EnemyLogName} has no AI nodes for wandering");
            }
            SetState(LocustState.Idle);
            return;
        }

        int attempts = Mathf.Min(8, allAINodes.Length);
        float minimumDistanceSquared = minWanderDistance * minWanderDistance;
        float maximumDistanceSquared = maxWanderDistance * maxWanderDistance;
        float safeSpaceDistanceSquared = safeSpaceRange * safeSpaceRange;
        bool returningHome = ShouldReturnHome();
        movementPathPositions.Clear();
        movementPathScores.Clear();
        for (int i = 0; i < attempts; i++)
        {
            GameObject aiNode = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
            Vector3 candidatePosition = aiNode.transform.position;
            Vector3 toCandidate = candidatePosition - transform.position;
            Vector3 fromHomeToCandidate = candidatePosition - GroupHomePosition;
            if (Mathf.Abs(fromHomeToCandidate.y) > safeSpaceHeightTolerance)
            {
                continue;
            }

            toCandidate.y = 0f;
            fromHomeToCandidate.y = 0f;
            float candidateDistanceSquared = toCandidate.sqrMagnitude;
            float candidateHomeDistanceSquared = fromHomeToCandidate.sqrMagnitude;
            if (candidateHomeDistanceSquared > safeSpaceDistanceSquared)
            {
                continue;
            }

            Vector3 currentOffset = transform.position - GroupHomePosition;
            currentOffset.y = 0f;
            if (returningHome && candidateHomeDistanceSquared >= currentOffset.sqrMagnitude)
            {
                continue;
            }

            if (!returningHome && (candidateDistanceSquared < minimumDistanceSquared || candidateDistanceSquared > maximumDistanceSquared))
            {
                continue;
            }

            // For example, when not returning home, a node 10 units away scores 100 plus a random
            // 0–36. When returning, a node 5 units from home scores -25, which beats one 8 units
            // out (-64).
            float score = returningHome ? -candidateHomeDistanceSquared : candidateDistanceSquared + UnityEngine.Random.Range(0f, 36f);
            movementPathPositions.Add(BlendLocustDestination(candidatePosition));
            movementPathScores.Add(score);
        }

        // With no usable node, a locust that needs to get home heads for its rest spot directly,
        // and any other locust idles.
        if (movementPathPositions.Count == 0)
        {
            if (returningHome)
            {
                SetHomeDestination();
            }
            else
            {
                SetState(LocustState.Idle);
            }
            return;
        }

        StartMovementPathTask(LocustState.Wander);
    }

    /// <summary>
    /// Drops any pending path query and its candidates, so a result that arrives later is never
    /// applied.
    /// </summary>
    protected void CancelPathTasks()
    {
        movementPathRequested = false;
        movementPathRequestTimer = 0f;
        movementPathState = LocustState.None;
        movementPathTask.Dispose();
        movementPathPositions.Clear();
        movementPathScores.Clear();
    }

    /// <summary>
    /// Returns the closest visible player, measured from the eye to the player center. Range is
    /// checked before sight, so the raycast only runs for players who could be closer than the
    /// current best.
    /// </summary>
    private PlayerControllerB FindVisibleTarget(float range)
    {
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return null;
        }

        PlayerControllerB closestTarget = null;
        float bestDistanceSquared = float.MaxValue;
        var players = startOfRound.allPlayerScripts;
        // Every slot is scanned: a player who left a lower slot leaves the ones above it in place.
        int playerCount = players.Length;
        for (int i = 0; i < playerCount; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null || !PlayerIsTargetable(player) || !IsTargetWithinRange(player, range))
            {
                continue;
            }

            Vector3 playerCenter = GetPlayerCenter(player);
            float distanceSquared = (playerCenter - eye.position).sqrMagnitude;
            if (distanceSquared >= bestDistanceSquared || !IsTargetVisible(player, range))
            {
                continue;
            }

            bestDistanceSquared = distanceSquared;
            closestTarget = player;
        }

        return closestTarget;
    }

    /// <summary>
    /// Crouching players are only noticed within 55% of the range (7.7 units at the default 14) and
    /// get no close-awareness bonus. Standing players also count within closeAwarenessRange.
    /// </summary>
    private bool IsTargetWithinRange(PlayerControllerB player, float range)
    {
        float distanceSquared = (player.transform.position - transform.position).sqrMagnitude;
        float adjustedRange = player.isCrouching ? range * crouchDetectionMultiplier : range;
        float adjustedRangeSquared = adjustedRange * adjustedRange;
        float awarenessRangeSquared = closeAwarenessRange * closeAwarenessRange;
        return distanceSquared <= adjustedRangeSquared || (!player.isCrouching && distanceSquared <= awarenessRangeSquared);
    }

    /// <summary>
    /// A standing player within closeAwarenessRange of the body skips the range and view-cone tests
    /// and only needs clear sight. Anyone else must be within the (crouch-adjusted) range from the
    /// eye and within viewWidth degrees of the eye's forward direction, so the full cone is twice
    /// viewWidth wide.
    /// </summary>
    private bool IsTargetVisible(PlayerControllerB player, float range)
    {
        Vector3 playerCenter = GetPlayerCenter(player);
        Vector3 toPlayer = playerCenter - eye.position;
        float distanceSquared = toPlayer.sqrMagnitude;
        float adjustedRange = player.isCrouching ? range * crouchDetectionMultiplier : range;
        float adjustedRangeSquared = adjustedRange * adjustedRange;
        float awarenessRangeSquared = closeAwarenessRange * closeAwarenessRange;
        bool inCloseAwareness = !player.isCrouching && (player.transform.position - transform.position).sqrMagnitude <= awarenessRangeSquared;
        if (!inCloseAwareness)
        {
            if (distanceSquared > adjustedRangeSquared)
            {
                return false;
            }

            if (!IsWithinAngle(eye.forward, toPlayer, viewWidth))
            {
                return false;
            }
        }

        return HasSightToTarget(player);
    }

    /// <summary>
    /// Samples movement every 0.45 s while the locust travels. Less than 0.08 units moved counts as
    /// stuck and triggers one recovery, after which further recoveries wait until stuckRepathTimer
    /// (0.8 s) counts down. Chase repaths, Wander picks a new destination, and Investigate gives up
    /// moving and inspects where it stands.
    /// </summary>
    private void HandleStuck()
    {
        if (!agent.enabled || agent.isStopped || !moveTowardsDestination || locustState == LocustState.Idle || locustState == LocustState.Sleep || locustState == LocustState.Wake || locustState == LocustState.Attack || (UsesHurtState && locustState == LocustState.Hurt))
        {
            stuckTimer = 0f;
            stuckPosition = transform.position;
            return;
        }

        stuckTimer += AIIntervalTime;
        if (stuckTimer < 0.45f)
        {
            return;
        }

        float movedDistanceSquared = (transform.position - stuckPosition).sqrMagnitude;
        stuckTimer = 0f;
        stuckPosition = transform.position;
        if (movedDistanceSquared > 0.08f * 0.08f || stuckRepathTimer > 0f)
        {
            return;
        }

        stuckRepathTimer = 0.8f;
        if (locustState == LocustState.Chase && HasTargetToChase())
        {
            MoveToCurrentTarget();
        }
        else if (locustState == LocustState.Investigate)
        {
            investigateAnimationStarted = false;
            investigateAnimationDelayTimer = 0f;
            // With the destination set to the current spot, the next DoInvestigateInterval treats
            // the locust as arrived and plays the inspection after the usual 0.5 s delay.
            destination = transform.position;
            agent.isStopped = true;
            moveTowardsDestination = false;
            StartBaseAnimation(LocustState.Investigate, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
        }
        else if (locustState == LocustState.Wander)
        {
            BeginWander();
        }
    }

    /// <summary>
    /// What remote clients show for a synced state. Travel states start on the idle clip, and
    /// UpdateRemoteTravelAnimation switches to walk or run from the observed motion.
    /// </summary>
    private void ApplyRemoteState(LocustState state)
    {
        if (isEnemyDead)
        {
            return;
        }

        switch (state)
        {
            case LocustState.Sleep:
                StartBaseAnimation(LocustState.Sleep, "sleep", sleepAnimationSeconds, AnimationPlayback.Timed, true, 0f);
                break;
            case LocustState.Wake:
                StartBaseAnimation(LocustState.Wake, "wake", 0f, AnimationPlayback.Event, true, 0f);
                break;
            case LocustState.Idle:
                investigateAnimationStarted = false;
                StartBaseAnimation(LocustState.Idle, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: true, 0f);
                break;
            case LocustState.Wander:
                investigateAnimationStarted = false;
                StartBaseAnimation(LocustState.Wander, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: true, 0f);
                break;
            case LocustState.Investigate:
                investigateAnimationStarted = false;
                investigateAnimationDelayTimer = 0f;
                StartBaseAnimation(LocustState.Investigate, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: true, 0f);
                break;
            case LocustState.Chase:
                StartBaseAnimation(LocustState.Chase, "idle", idleAnimationSeconds, AnimationPlayback.Loop, true, 0f);
                break;
            case LocustState.Attack:
                StartBaseAnimation(LocustState.Attack, "attack", 0f, AnimationPlayback.Event, true, 0f);
                break;
            case LocustState.Hurt:
                StartBaseAnimation(LocustState.Hurt, "hurt", 0f, AnimationPlayback.Event, true, 0f);
                break;
        }
    }

    /// <summary>
    /// Owner-side entry work for a state: agent settings, path cleanup and the first animation.
    /// Idle resets idleTimer only when its animation restarts or was not already idle.
    /// </summary>
    private void ApplyState(LocustState state, bool restartAnimation)
    {
        if (isEnemyDead)
        {
            return;
        }

        switch (state)
        {
            case LocustState.Sleep:
                CancelPathTasks();
                agent.isStopped = true;
                moveTowardsDestination = false;
                StartBaseAnimation(LocustState.Sleep, "sleep", sleepAnimationSeconds, AnimationPlayback.Timed, restartAnimation, 0f);
                break;
            case LocustState.Wake:
                CancelPathTasks();
                agent.isStopped = true;
                moveTowardsDestination = false;
                StartBaseAnimation(LocustState.Wake, "wake", 0f, AnimationPlayback.Event, restart: true, 0f);
                break;
            case LocustState.Idle:
                CancelPathTasks();
                agent.isStopped = true;
                moveTowardsDestination = false;
                if (restartAnimation || baseAnimationState != LocustState.Idle)
                {
                    idleTimer = idleAnimationSeconds;
                    StartBaseAnimation(LocustState.Idle, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restartAnimation, 0f);
                }
                break;
            case LocustState.Wander:
                agent.speed = walkSpeed;
                agent.isStopped = false;
                moveTowardsDestination = true;
                StartTravelAnimation(LocustState.Wander);
                break;
            case LocustState.Investigate:
                agent.speed = walkSpeed;
                agent.isStopped = false;
                moveTowardsDestination = true;
                if (restartAnimation)
                {
                    investigateAnimationStarted = false;
                    investigateAnimationDelayTimer = 0f;
                }
                StartTravelAnimation(LocustState.Investigate);
                break;
            case LocustState.Chase:
                ApplyChaseState(restartAnimation);
                break;
            case LocustState.Attack:
                ApplyAttackState();
                break;
            case LocustState.Hurt:
                ApplyHurtState();
                break;
        }
    }

    /// <summary>
    /// Raises the light and emission along a sine curve, peaking halfway through the clip and back
    /// to normal at the end. For example, a normal intensity of 2 peaks at max(2.8, 3.6) = 3.6, and
    /// emission peaks at 1.8×. Durations under 0.15 s are stretched to 0.15 s.
    /// </summary>
    private IEnumerator GlowForIdleSound(float clipLength)
    {
        float elapsed = 0f;
        float duration = Mathf.Max(clipLength, 0.15f);
        float brightLightIntensity = Mathf.Max(normalLightIntensity + 0.8f, normalLightIntensity * 1.8f);
        while (!isEnemyDead && elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
            if (locustLight != null)
            {
                locustLight.intensity = Mathf.Lerp(normalLightIntensity, brightLightIntensity, t);
            }
            SetMeshEmissionMultiplier(Mathf.Lerp(1f, 1.8f, t));
            yield return null;
        }

        if (!isEnemyDead)
        {
            if (locustLight != null)
            {
                locustLight.intensity = normalLightIntensity;
            }
            SetMeshEmissionMultiplier(1f);
        }
        idleGlowRoutine = null;
    }

    /// <summary>
    /// Sets the light and the emissive color of each material to new random levels every 0.04 to
    /// 0.12 s after death. It ends at once if there is no light and no material with the emissive
    /// property.
    /// </summary>
    private IEnumerator FlickerDeadVisuals()
    {
        while (true)
        {
            bool changedVisual = false;
            float lightIntensity = UnityEngine.Random.Range(0f, deadLightFlickerIntensity);
            float emissionIntensity = UnityEngine.Random.Range(0f, deadEmissionFlickerIntensity);
            if (locustLight != null)
            {
                locustLight.intensity = lightIntensity;
                changedVisual = true;
            }

            for (int meshIndex = 0; meshIndex < deadFlickerMeshRenderers.Length; meshIndex++)
            {
                MeshRenderer meshRenderer = deadFlickerMeshRenderers[meshIndex];
                if (meshRenderer == null)
                {
                    continue;
                }

                Material[] materials = meshRenderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null || !material.HasProperty(emissiveColorPropertyId))
                    {
                        continue;
                    }

                    // Each material slot gets its own property block, so the flicker leaves the
                    // shared material assets unchanged.
                    deadEmissionPropertyBlock.Clear();
                    meshRenderer.GetPropertyBlock(deadEmissionPropertyBlock, materialIndex);
                    deadEmissionPropertyBlock.SetVector(emissiveColorPropertyId, new Vector4(emissionIntensity, emissionIntensity, emissionIntensity, emissionIntensity));
                    meshRenderer.SetPropertyBlock(deadEmissionPropertyBlock, materialIndex);
                    changedVisual = true;
                }
            }

            if (!changedVisual)
            {
                break;
            }
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.04f, 0.12f));
        }
        deadVisualFlickerRoutine = null;
    }

    /// <summary>
    /// Scales each material's own emissive color instead of setting an absolute value, so a
    /// multiplier of 1 gives the base look back.
    /// </summary>
    private void SetMeshEmissionMultiplier(float multiplier)
    {
        for (int meshIndex = 0; meshIndex < deadFlickerMeshRenderers.Length; meshIndex++)
        {
            MeshRenderer meshRenderer = deadFlickerMeshRenderers[meshIndex];
            if (meshRenderer == null)
            {
                continue;
            }

            Material[] materials = meshRenderer.sharedMaterials;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null || !material.HasProperty(emissiveColorPropertyId))
                {
                    continue;
                }

                deadEmissionPropertyBlock.Clear();
                meshRenderer.GetPropertyBlock(deadEmissionPropertyBlock, materialIndex);
                deadEmissionPropertyBlock.SetVector(emissiveColorPropertyId, material.GetVector(emissiveColorPropertyId) * multiplier);
                meshRenderer.SetPropertyBlock(deadEmissionPropertyBlock, materialIndex);
            }
        }
    }

    /// <summary>
    /// Runs until the animation is finished or cleared. A clip tagged with a real state is cleared
    /// as soon as the locust dies or leaves that state. Clips tagged None, such as the die clip,
    /// are exempt.
    /// </summary>
    private IEnumerator BaseAnimationRoutine()
    {
        while (baseAnimationActive)
        {
            if (baseAnimationState != LocustState.None && (isEnemyDead || locustState != baseAnimationState))
            {
                ClearBaseAnimation();
                baseAnimationRoutine = null;
                yield break;
            }
            UpdateBaseAnimation(Time.deltaTime);
            yield return null;
        }
        baseAnimationRoutine = null;
    }

    /// <summary>
    /// Loop and Event clips never end by time here. Event clips wait for the animation event
    /// handlers. Timed and Once clips end when the elapsed time reaches baseAnimationSeconds.
    /// </summary>
    private void UpdateBaseAnimation(float deltaTime)
    {
        if (!baseAnimationActive)
        {
            return;
        }

        if (baseAnimationState != LocustState.None && locustState != baseAnimationState)
        {
            StopBaseAnimation();
            return;
        }

        baseAnimationElapsedSeconds += deltaTime;
        baseAnimationCrossFadeTimer -= deltaTime;
        if (baseAnimationPlayback == AnimationPlayback.Loop)
        {
            return;
        }

        if (baseAnimationPlayback == AnimationPlayback.Timed)
        {
            if (baseAnimationElapsedSeconds < baseAnimationSeconds)
            {
                return;
            }

            baseAnimationActive = false;
            baseAnimationFinished = true;
            return;
        }

        if (baseAnimationPlayback == AnimationPlayback.Event)
        {
            return;
        }

        if (baseAnimationPlayback == AnimationPlayback.Once)
        {
            if (baseAnimationElapsedSeconds < baseAnimationSeconds)
            {
                return;
            }
            baseAnimationActive = false;
            baseAnimationFinished = true;
        }
    }

    /// <summary>
    /// Sets the animator back to normal speed, so the Animator plays on by itself when no base clip
    /// is being managed.
    /// </summary>
    private void ClearBaseAnimation()
    {
        baseAnimationActive = false;
        baseAnimationFinished = true;
        baseAnimationState = LocustState.None;
        baseAnimationName = string.Empty;
        baseAnimationHash = 0;
        if (creatureAnimator != null)
        {
            creatureAnimator.speed = 1f;
        }
    }

    /// <summary>
    /// Counts down the stun on the owner, slowed by the enemy type's stun multiplier. Once it
    /// expires, the stunner is cleared and the post-stun invincibility runs down at five times real
    /// time.
    /// </summary>
    private void UpdateStunTimers()
    {
        if (stunnedIndefinitely > 0)
        {
            return;
        }

        if (stunNormalizedTimer >= 0f)
        {
            stunNormalizedTimer -= Time.deltaTime / enemyType.stunTimeMultiplier;
            return;
        }

        stunnedByPlayer = null;
        if (postStunInvincibilityTimer >= 0f)
        {
            postStunInvincibilityTimer -= Time.deltaTime * 5f;
        }
    }

    /// <summary>
    /// A server position of zero is read as no data yet, so the locust stays put until the first
    /// sync arrives. Yaw eases toward the last synced value at a rate of 15 per second.
    /// </summary>
    private void UpdateRemoteMotion()
    {
        Vector3 previousPosition = transform.position;
        if (serverPosition != Vector3.zero)
        {
            transform.position = Vector3.SmoothDamp(transform.position, serverPosition, ref networkVelocity, syncMovementSpeed);
        }

        transform.eulerAngles = new Vector3(
            transform.eulerAngles.x,
            Mathf.LerpAngle(transform.eulerAngles.y, networkTargetYaw, 15f * Time.deltaTime),
            transform.eulerAngles.z);
        UpdateRemoteTravelAnimation(previousPosition);
        timeSinceSpawn += Time.deltaTime;
    }

    /// <summary>
    /// Swaps between walk or run and idle from how far the body moved this frame. Above 0.2 units
    /// per second (a squared speed above 0.04) counts as moving. Clip-driven states are left alone.
    /// </summary>
    private void UpdateRemoteTravelAnimation(Vector3 previousPosition)
    {
        if (locustState == LocustState.Sleep || locustState == LocustState.Wake || locustState == LocustState.Attack || locustState == LocustState.Hurt || (locustState == LocustState.Investigate && investigateAnimationStarted))
        {
            return;
        }

        float speedSquared = Time.deltaTime > 0f ? (transform.position - previousPosition).sqrMagnitude / (Time.deltaTime * Time.deltaTime) : 0f;
        switch (locustState)
        {
            case LocustState.Chase:
                StartBaseAnimation(LocustState.Chase, speedSquared > 0.04f ? "run" : "idle", speedSquared > 0.04f ? 1f : idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
                break;
            case LocustState.Wander:
            case LocustState.Investigate:
                StartBaseAnimation(locustState, speedSquared > 0.04f ? "walk" : "idle", speedSquared > 0.04f ? 1f : idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
                break;
            case LocustState.Idle:
                StartBaseAnimation(LocustState.Idle, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: false, 0f);
                break;
        }
    }

    /// <summary>
    /// Sends yaw only after it drifts more than 6 degrees from the last value sent. The short cast
    /// drops the fraction, so for example 123.7 degrees is sent as 123.
    /// </summary>
    private void SyncRotationIfNeeded()
    {
        float currentYaw = transform.eulerAngles.y;
        if (Mathf.Abs(Mathf.DeltaAngle(lastSyncedYaw, currentYaw)) <= 6f)
        {
            return;
        }

        lastSyncedYaw = currentYaw;
        SyncRotationClientRpc((short)currentYaw);
    }

    [Rpc(SendTo.NotMe)]
    private void SyncRotationClientRpc(short rotationY)
    {
        networkTargetYaw = rotationY;
    }

    /// <summary>
    /// Applies only if this client already shows Investigate, so a late message cannot start the
    /// clip in another state.
    /// </summary>
    [Rpc(SendTo.NotOwner)]
    private void SyncInvestigateAnimationClientRpc()
    {
        if (locustState != LocustState.Investigate)
        {
            return;
        }

        investigateAnimationStarted = true;
        investigateAnimationDelayTimer = 0f;
        StartBaseAnimation(LocustState.Investigate, "investigate", 0f, AnimationPlayback.Event, restart: true, 0f);
    }

    /// <summary>
    /// Lets a non-server owner relay its state change. The server then sends it on to the other
    /// clients.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void SyncStateServerRpc(int state)
    {
        SyncStateClientRpc(state);
    }

    /// <summary>
    /// Sets the state directly without SetState, so remote clients do not send it back or run the
    /// owner's entry logic.
    /// </summary>
    [Rpc(SendTo.NotOwner)]
    private void SyncStateClientRpc(int state)
    {
        locustState = (LocustState)state;
        ApplyRemoteState(locustState);
    }
}
