/*
 * An enemy that stands idle, wanders between AI nodes, pauses to listen, hides, and raises an
 * alarm when it perceives a player. Only the owner runs the AI: each DoAIInterval first consumes
 * any finished pathfinding task, then runs the handler for the current state. Every state change
 * goes through SetState. SetState applies audio and animation locally and relays the new state
 * over RPCs so that non-owners run the same ApplyState. Player perception is throttled by a shared
 * perceptionTimer and a cachedTarget, so full line-of-sight scans run only every few tenths of a
 * second.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HatLib.Tools;
using PathfindingLib.API.SmartPathfinding;
using PathfindingLib.Utilities;
using TemporalStormWeather.API;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.Enemies;

public class BellEnemyAI : EnemyAI, ISmartAI
{
    [Header("Bell")]
    [SerializeField] private Collider bodyCollider = null!;
    /// <summary>
    /// Plays the alarm clip in a loop while the state is Alarm; Start sets loop to true after
    /// swapping in the clip.
    /// </summary>
    [SerializeField] private AudioSource alarmLoopSource = null!;
    [SerializeField] private AudioClip? alarmClip;
    [SerializeField] private AudioClip? listenClip;
    [SerializeField] private AudioClip? hurtClip;
    [SerializeField] private AudioClip? walkClip;

    [Header("Alarm")]
    [SerializeField] private float seekingRange = 10f;
    /// <summary>
    /// A non-crouching player this close to the body is noticed at any angle and any vision range,
    /// but still needs a clear line of sight.
    /// </summary>
    [SerializeField] [Min(0f)] private float closeAwarenessRange = 3f;
    /// <summary>
    /// Seconds the alarm lasts after the target is lost; the 10 second minimum set in BeginAlarm
    /// must also run out.
    /// </summary>
    [SerializeField] private float alarmMemoryTime = 4f;
    /// <summary>
    /// Scaled by AIIntervalTime each interval, so the total grows with time spent alarmed: with 0.2
    /// and a 0.2 s interval, each interval adds 0.04.
    /// </summary>
    [SerializeField] [Min(0f)] private float alarmInstabilityPerSecond = 0.2f;
    [SerializeField] [Min(0f)] private float locustWakeRange = 30f;

    [Header("Movement")]
    [SerializeField] private float wanderSpeed = 1.6f;
    /// <summary>
    /// hideChance and listenChance are slices of one random roll: with 0.01 and 0.5, a roll below
    /// 0.01 hides, below 0.51 listens, and the rest (about 49%) wanders.
    /// </summary>
    [SerializeField] private float hideChance = 0.01f;
    [SerializeField] private float listenChance = 0.5f;
    [SerializeField] private float minDecisionTime = 2f;
    [SerializeField] private float maxDecisionTime = 10f;
    [SerializeField] private float minHideTime = 20f;
    [SerializeField] private float maxHideTime = 80f;

    /// <summary>
    /// Animator state hashes, computed once and used with CrossFadeInFixedTime and Play.
    /// </summary>
    private static readonly int WalkHash = Animator.StringToHash("walk");
    private static readonly int UnhideHash = Animator.StringToHash("unhide");
    private static readonly int IdleHash = Animator.StringToHash("idle");
    private static readonly int ListenHash = Animator.StringToHash("listen");
    private static readonly int HideHash = Animator.StringToHash("hide");
    private static readonly int DieHash = Animator.StringToHash("die");
    private static readonly int AlarmHash = Animator.StringToHash("alarm");
    /// <summary>
    /// Static, so each missing-setup message is logged once for all bells rather than once per
    /// instance.
    /// </summary>
    private static bool loggedMissingAgent;
    private static bool loggedMissingNodes;

    /// <summary>
    /// Starts at None so the first SetState(Idle) in Start is not skipped by the same-state check.
    /// </summary>
    private BellState bellState = BellState.None;
    private float decisionTimer = 0f;
    private float hideTimer = 0;
    private float alarmLostTimer = 0f;
    private float alarmMinimumTimer = 0f;
    private float perceptionTimer = 0f;
    /// <summary>
    /// The last perceived player, kept between calls so FindTarget can skip full scans while the
    /// perception timer runs.
    /// </summary>
    private PlayerControllerB? cachedTarget;
    private readonly SmartPathTask wanderPathTask = new();
    private readonly SmartPathTask directPathTask = new();
    /// <summary>
    /// Index i here matches result index i of wanderPathTask; ProcessWanderPathTask relies on this
    /// pairing.
    /// </summary>
    private readonly List<Vector3> wanderCandidatePositions = [];
    private bool wanderPathRequested;
    private bool directPathRequested;
    /// <summary>
    /// Set when a noise takes over, so a wander result still in flight is thrown away instead of
    /// moving the bell.
    /// </summary>
    private bool ignoreWanderPathResult;
    /// <summary>
    /// A one-slot buffer, since the sight check only needs to know whether anything was hit.
    /// </summary>
    private readonly RaycastHit[] lineOfSightHits = new RaycastHit[1];

    public override void Start()
    {
        base.Start();
        if (agent == null)
        {
            if (!loggedMissingAgent)
            {
                loggedMissingAgent = true;
                Log.Error("Bell enemy is missing a nav mesh agent");
            }

            enabled = false;
            return;
        }

        // Registered here and unregistered in OnDestroy, so the two calls stay paired for the
        // agent's lifetime.
        SmartPathfinding.RegisterSmartAgent(agent);
        ventAnimationFinished = true;
        if (alarmClip != null)
        {
            alarmLoopSource.SwapClip(alarmClip, false);
        }

        if (walkClip != null)
        {
            creatureSFX.SwapClip(walkClip, false);
        }

        alarmLoopSource.loop = true;
        creatureSFX.loop = true;
        agent.speed = wanderSpeed;
        // Spreads avoidance priority over 30 to 69 by index; for example, index 45 gives 30 + 5 =
        // 35. This keeps bells from sharing one priority.
        agent.avoidancePriority = 30 + (thisEnemyIndex % 40);
        decisionTimer = UnityEngine.Random.Range(minDecisionTime, maxDecisionTime);
        // A random first phase keeps several bells from running their full perception scans in the
        // same interval.
        perceptionTimer = UnityEngine.Random.Range(0f, 0.22f);
        // Leaves None through SetState, so the idle animation starts and the state is sent to
        // peers.
        SetState(BellState.Idle);
    }

    public override void OnDestroy()
    {
        if (agent != null)
        {
            SmartPathfinding.UnregisterSmartAgent(agent);
        }

        wanderPathTask.Dispose();
        directPathTask.Dispose();
        base.OnDestroy();
    }

    public override void DoAIInterval()
    {
        if (!IsOwner || isEnemyDead)
        {
            return;
        }

        // Off the nav mesh, movement flags are cleared and the base interval is skipped, so no
        // movement is attempted.
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            return;
        }

        // Decremented before the stun check, so perception keeps counting down while stunned.
        perceptionTimer -= AIIntervalTime;

        // While stunned, the agent is held and no state logic runs, but the base interval still
        // runs.
        if (stunNormalizedTimer > 0f)
        {
            agent.isStopped = true;
            base.DoAIInterval();
            return;
        }

        // Path results are handled before the state handler, so a finished path can turn Idle into
        // Wander in the same interval.
        ProcessWanderPathTask();
        ProcessDirectPathTask();
        switch (bellState)
        {
            case BellState.Idle:
                DoIdleInterval();
                break;
            case BellState.Wander:
                DoWanderInterval();
                break;
            case BellState.Listen:
                // Listen only looks for targets here; leaving the state is driven by
                // ListenFinishedFromAnimationEvent.
                if (TrySetTarget(seekingRange))
                {
                    BeginAlarm();
                }
                break;
            case BellState.Hide:
            case BellState.Unhide:
                if (TrySetTarget(10f))
                {
                    BeginAlarm();
                }
                break;
            case BellState.Hidden:
                DoHiddenInterval();
                break;
            case BellState.Alarm:
                DoAlarmInterval();
                break;
        }

        base.DoAIInterval();
    }

    /// <summary>
    /// Touch always starts the alarm, whatever the vision cone or line of sight says.
    /// </summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (!IsOwner)
        {
            return;
        }

        PlayerControllerB? player = MeetsStandardPlayerCollisionConditions(other);
        if (player != null)
        {
            targetPlayer = player;
            BeginAlarm();
        }
    }

    /// <summary>
    /// Loud enough noises (0.65 or more) make an idle or wandering bell walk toward the sound,
    /// unless it is already alarmed.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!IsOwner || isEnemyDead || bellState == BellState.Alarm || noiseLoudness < 0.65f || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        // Only one noise path at a time; later noises are ignored until the pending one completes.
        if (directPathRequested && !directPathTask.IsComplete)
        {
            return;
        }

        // If the state was not Idle, this disposes both tasks and clears the flags. If it was
        // already Idle, SetState returns early, and a pending wander task survives.
        SetState(BellState.Idle);
        directPathTask.Dispose();
        // Set after SetState, which would otherwise reset it, so any surviving wander result is
        // dropped in ProcessWanderPathTask.
        ignoreWanderPathResult = true;
        directPathRequested = true;
        // The result is handled in ProcessDirectPathTask and acted on only if the state is still
        // Idle.
        directPathTask.StartPathTask(agent, agent.GetPathOrigin(), noisePosition);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Passes false for the hit sound because this class plays its own hurtClip below.
        base.HitEnemy(force, playerWhoHit, false, hitID);
        if (isEnemyDead || !IsOwner)
        {
            return;
        }

        enemyHP -= force;
        AudioTools.PlayOneShot(creatureVoice, hurtClip);
        // The owner has already played the sound. The server sends it straight to non-owners, and
        // a client owner asks the server to relay it, so no peer hears it twice.
        if (IsServer)
        {
            PlayHurtSoundClientRpc();
        }
        else
        {
            PlayHurtSoundServerRpc();
        }

        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
        }
        else
        {
            BeginAlarm();
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        // The collider and both loops are shut off before the base kill runs.
        bodyCollider.enabled = false;
        StopWalkLoop();
        StopAlarmLoop();
        base.KillEnemy(destroy);
        if (!destroy)
        {
            // Speed is reset because Hidden freezes the animator at speed 0, which would stall the
            // death animation.
            creatureAnimator.speed = 1f;
            creatureAnimator.CrossFadeInFixedTime(DieHash, 0.1f);
        }
    }

    public override Transform GetRadarHeadTransform() => eye;

    private void DoIdleInterval()
    {
        if (TrySetTarget(seekingRange))
        {
            BeginAlarm();
            return;
        }

        // The timer only counts down while no target is seen, since a target starts the alarm
        // first.
        decisionTimer -= AIIntervalTime;
        if (decisionTimer > 0f)
        {
            return;
        }

        float roll = UnityEngine.Random.value;
        if (roll < hideChance)
        {
            hideTimer = UnityEngine.Random.Range(minHideTime, maxHideTime);
            SetState(BellState.Hide);
        }
        else if (roll < hideChance + listenChance)
        {
            SetState(BellState.Listen);
        }
        else
        {
            // The state stays Idle here; Wander begins only when ProcessWanderPathTask gets a
            // usable path.
            StartWanderPathTask();
        }
    }

    private void DoWanderInterval()
    {
        if (TrySetTarget(seekingRange))
        {
            BeginAlarm();
            return;
        }

        // While a path is still being computed, the old destination is not checked for arrival.
        if (wanderPathRequested || directPathRequested)
        {
            return;
        }

        // Arrival uses a 0.6 margin past the stopping distance, compared squared: with
        // stoppingDistance 0.5, it is 1.1, so a squared distance of 1.21 or less counts.
        float arrivalDistance = agent.stoppingDistance + 0.6f;
        if ((transform.position - destination).sqrMagnitude <= arrivalDistance * arrivalDistance)
        {
            BeginIdle();
        }
    }

    /// <summary>
    /// Hidden still notices players within 10 units. Otherwise it waits out hideTimer and then
    /// plays the unhide animation.
    /// </summary>
    private void DoHiddenInterval()
    {
        if (TrySetTarget(10f))
        {
            BeginAlarm();
            return;
        }

        hideTimer -= AIIntervalTime;
        if (hideTimer <= 0f)
        {
            SetState(BellState.Unhide);
        }
    }

    private void DoAlarmInterval()
    {
        // Holds the bell still every interval, even if something else restarts the agent.
        agent.isStopped = true;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        alarmMinimumTimer -= AIIntervalTime;

        if (IsServer)
        {
            // Instability is raised only on the server, even when a client owns the bell.
            TemporalInstabilityAPI.IncreaseServerInstability(alarmInstabilityPerSecond * AIIntervalTime);
        }

        // Seeing the target refills the memory timer; the minimum timer keeps counting down either
        // way.
        if (TrySetTarget(seekingRange))
        {
            alarmLostTimer = alarmMemoryTime;
            return;
        }

        alarmLostTimer -= AIIntervalTime;
        // Both timers must expire: if the alarm starts at 0 s and the target is lost at 1 s,
        // memory ends at 5 s, but the alarm holds until 10 s.
        if (alarmLostTimer <= 0f && alarmMinimumTimer <= 0f)
        {
            BeginIdle();
        }
    }

    /// <summary>
    /// Repeated calls refresh both timers; locusts are woken only on the move into Alarm, not on
    /// each refresh.
    /// </summary>
    private void BeginAlarm()
    {
        bool wasAlarming = bellState == BellState.Alarm;
        alarmLostTimer = alarmMemoryTime;
        alarmMinimumTimer = 10f;
        SetState(BellState.Alarm);
        if (!wasAlarming)
        {
            LocustEnemyBase.WakeNearbyLocusts(transform.position, locustWakeRange);
        }
    }

    /// <summary>
    /// Rolls a new decision delay even when already Idle, where SetState itself does nothing.
    /// </summary>
    private void BeginIdle()
    {
        decisionTimer = UnityEngine.Random.Range(minDecisionTime, maxDecisionTime);
        SetState(BellState.Idle);
    }

    /// <summary>
    /// Does nothing on the same state, so repeat calls neither restart animations nor send RPCs.
    /// </summary>
    private void SetState(BellState nextState)
    {
        if (bellState == nextState)
        {
            return;
        }

        bellState = nextState;
        ApplyState(nextState);
        // The server sends to non-owners directly. A client owner sends to the server, which
        // relays to non-owners, so the owner never applies its own state twice.
        if (IsServer)
        {
            SyncBellStateClientRpc((int)nextState);
        }
        else
        {
            SyncBellStateServerRpc((int)nextState);
        }
    }

    /// <summary>
    /// Runs on every peer. Only the owner touches the agent and the path tasks, while audio and
    /// animation run everywhere.
    /// </summary>
    private void ApplyState(BellState nextState)
    {
        // Undoes the freeze that Hidden applies, so every other state animates at normal speed.
        creatureAnimator.speed = 1f;
        switch (nextState)
        {
            case BellState.Idle:
                if (IsOwner)
                {
                    wanderPathTask.Dispose();
                    directPathTask.Dispose();
                    wanderPathRequested = false;
                    directPathRequested = false;
                    ignoreWanderPathResult = false;
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                    movingTowardsTargetPlayer = false;
                }
                StopWalkLoop();
                StopAlarmLoop();
                creatureAnimator.CrossFadeInFixedTime(IdleHash, 0.1f);
                break;
            case BellState.Wander:
                if (IsOwner)
                {
                    agent.speed = wanderSpeed;
                }
                StopAlarmLoop();
                if (creatureSFX.clip != null && !creatureSFX.isPlaying)
                {
                    creatureSFX.Play();
                }
                creatureAnimator.CrossFadeInFixedTime(WalkHash, 0.1f);
                break;
            case BellState.Listen:
                if (IsOwner)
                {
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                }
                StopWalkLoop();
                StopAlarmLoop();
                creatureAnimator.CrossFadeInFixedTime(ListenHash, 0.1f);
                break;
            case BellState.Hide:
                if (IsOwner)
                {
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                }
                StopWalkLoop();
                StopAlarmLoop();
                creatureAnimator.CrossFadeInFixedTime(HideHash, 0.1f);
                break;
            case BellState.Hidden:
                if (IsOwner)
                {
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                }
                StopWalkLoop();
                StopAlarmLoop();
                // Jumps to the end of the hide animation and freezes there, holding the hidden
                // pose without replaying it.
                creatureAnimator.Play(HideHash, 0, 1f);
                creatureAnimator.speed = 0f;
                break;
            case BellState.Unhide:
                if (IsOwner)
                {
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                }
                StopWalkLoop();
                StopAlarmLoop();
                creatureAnimator.CrossFadeInFixedTime(UnhideHash, 0.1f);
                break;
            case BellState.Alarm:
                if (IsOwner)
                {
                    // Entering the alarm cancels any pending wander or noise path, so no later
                    // result can move the bell.
                    wanderPathTask.Dispose();
                    directPathTask.Dispose();
                    wanderPathRequested = false;
                    directPathRequested = false;
                    ignoreWanderPathResult = false;
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                }

                StopWalkLoop();
                if (alarmLoopSource.clip != null && !alarmLoopSource.isPlaying)
                {
                    alarmLoopSource.Play();
                }
                creatureAnimator.CrossFadeInFixedTime(AlarmHash, 0.1f);
                break;
        }
    }

    private void StartWanderPathTask()
    {
        // A wander task still in flight is not restarted.
        if (wanderPathRequested && !wanderPathTask.IsComplete)
        {
            return;
        }

        // A pending noise path takes priority over wandering.
        if (directPathRequested)
        {
            return;
        }

        wanderPathTask.Dispose();
        wanderCandidatePositions.Clear();
        // With no nodes, the bell stays Idle and only rolls a new decision delay.
        if (allAINodes == null || allAINodes.Length == 0)
        {
            if (!loggedMissingNodes)
            {
                loggedMissingNodes = true;
                Log.Warn("Bell enemy has no AI nodes for wandering");
            }

            BeginIdle();
            return;
        }

        // Picks up to 4 random nodes, which may repeat: with 2 nodes there are 2 candidates,
        // possibly the same node twice.
        int candidateCount = Mathf.Min(4, allAINodes.Length);
        for (int index = 0; index < candidateCount; index++)
        {
            GameObject node = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
            wanderCandidatePositions.Add(node.transform.position);
        }

        ignoreWanderPathResult = false;
        wanderPathRequested = true;
        wanderPathTask.StartPathTask(agent, agent.GetPathOrigin(), wanderCandidatePositions);
    }

    /// <summary>
    /// The noise path has a single target, so only result 0 is read.
    /// </summary>
    private void ProcessDirectPathTask()
    {
        if (!directPathRequested || !directPathTask.IsComplete)
        {
            return;
        }

        directPathRequested = false;
        SmartPathDestination? pathDestination = directPathTask.GetResult(0);
        // Dropped unless still Idle; a state change in between means the noise is no longer
        // followed.
        if (pathDestination != null && bellState == BellState.Idle)
        {
            SetState(BellState.Wander);
            GoToSmartPathDestination(pathDestination.Value);
        }

        directPathTask.Dispose();
    }

    private void ProcessWanderPathTask()
    {
        if (!wanderPathRequested || !wanderPathTask.IsComplete)
        {
            return;
        }

        wanderPathRequested = false;
        // The result is dropped if the state changed, a noise path is pending, or a noise marked
        // it stale.
        if (bellState != BellState.Idle || directPathRequested || ignoreWanderPathResult)
        {
            ignoreWanderPathResult = false;
            wanderPathTask.Dispose();
            return;
        }

        int bestPathIndex = -1;
        // Starts at MinValue so the first successful candidate always wins over the starting
        // value.
        float bestPathLength = float.MinValue;
        for (int index = 0; index < wanderCandidatePositions.Count; index++)
        {
            if (!wanderPathTask.PathSucceeded(index))
            {
                continue;
            }

            // Favors longer paths, with up to 8 units of random jitter: lengths 12 and 18 could
            // score 12 + 7 = 19 against 18 + 0.5 = 18.5, so the shorter path would win.
            float candidateLength = wanderPathTask.GetPathLength(index) + UnityEngine.Random.Range(0f, 8f);
            if (candidateLength > bestPathLength)
            {
                bestPathLength = candidateLength;
                bestPathIndex = index;
            }
        }

        // If no candidate path succeeded, the bell goes back to idling with a fresh decision
        // delay.
        if (bestPathIndex < 0)
        {
            wanderPathTask.Dispose();
            BeginIdle();
            return;
        }

        SmartPathDestination? pathDestination = wanderPathTask.GetResult(bestPathIndex);
        if (pathDestination != null)
        {
            SetState(BellState.Wander);
            GoToSmartPathDestination(pathDestination.Value);
        }

        wanderPathTask.Dispose();
    }

    /// <summary>
    /// Moves the agent to a point within 1.5 units of the result, snapped back onto the nav mesh
    /// within 2 units.
    /// </summary>
    public void GoToSmartPathDestination(in SmartPathDestination pathDestination)
    {
        agent.isStopped = false;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        Vector3 targetPosition = pathDestination.Position;
        Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.5f;
        Vector3 randomizedDestination = targetPosition + new Vector3(offset.x, 0f, offset.y);
        Vector3 navMeshPosition = RoundManager.Instance.GetNavMeshPosition(randomizedDestination, RoundManager.Instance.navHit, 2f, agentMask);
        SetDestinationToPosition(navMeshPosition, false);
    }

    /// <summary>
    /// Works in two levels. A cached target is rechecked cheaply on each call, and a full
    /// line-of-sight check or scan of all players runs only when perceptionTimer has run out.
    /// Because the timer only drops in DoAIInterval, calls within one interval share its state.
    /// </summary>
    private PlayerControllerB? FindTarget(float range)
    {
        if (cachedTarget != null)
        {
            Vector3 cachedCenter = GetPlayerCenter(cachedTarget);
            float cachedRangeSqr = range * range;
            // The cached target is kept only while it is targetable and inside the vision range or
            // in close-awareness range. The full visibility check is repeated only when the
            // perception timer expires.
            bool visionValid = (cachedCenter - eye.position).sqrMagnitude <= cachedRangeSqr
                || (!cachedTarget.isCrouching
                    && (cachedTarget.transform.position - transform.position).sqrMagnitude <= closeAwarenessRange * closeAwarenessRange);
            if (!visionValid || !PlayerIsTargetable(cachedTarget, false, false, true))
            {
                cachedTarget = null;
            }
        }

        if (cachedTarget != null)
        {
            if (perceptionTimer > 0f)
            {
                return cachedTarget;
            }

            if (IsTargetVisible(cachedTarget, range))
            {
                ResetPerceptionTimer();
                return cachedTarget;
            }
        }

        // The cached target failed its sight check or is gone; a new scan runs only if the timer
        // allows it.
        cachedTarget = null;
        if (perceptionTimer > 0f)
        {
            return null;
        }

        ResetPerceptionTimer();
        cachedTarget = FindVisibleTarget(range);
        return cachedTarget;
    }

    /// <summary>
    /// targetPlayer is only set, never cleared, so it keeps the last player found after sight is
    /// lost.
    /// </summary>
    private bool TrySetTarget(float range)
    {
        PlayerControllerB? foundTarget = FindTarget(range);
        if (foundTarget == null)
        {
            return false;
        }

        targetPlayer = foundTarget;
        return true;
    }

    /// <summary>
    /// Gives a next full check 0.22 to 0.297 seconds away, with jitter so bells stay out of step.
    /// </summary>
    private void ResetPerceptionTimer() => perceptionTimer = 0.22f + UnityEngine.Random.Range(0f, 0.077f);

    /// <summary>
    /// Returns the visible targetable player closest to the eye. The limit starts at range squared,
    /// so players beyond range are skipped.
    /// </summary>
    private PlayerControllerB? FindVisibleTarget(float range)
    {
        PlayerControllerB? foundPlayer = null;
        float closestDistanceSqr = range * range;
        PlayerControllerB[] scripts = StartOfRound.Instance.allPlayerScripts;
        // Every slot is scanned: a player who left a lower slot leaves the ones above it in place.
        int checkCount = scripts.Length;
        for (int index = 0; index < checkCount; index++)
        {
            PlayerControllerB player = scripts[index];
            if (!PlayerIsTargetable(player, false, false, true))
            {
                continue;
            }

            Vector3 playerCenter = GetPlayerCenter(player);
            float distanceSqr = (playerCenter - eye.position).sqrMagnitude;
            // The cheap distance test runs first, so the raycast only runs for players closer than
            // the best found so far.
            if (distanceSqr >= closestDistanceSqr || !IsTargetVisible(player, range))
            {
                continue;
            }

            closestDistanceSqr = distanceSqr;
            foundPlayer = player;
        }

        return foundPlayer;
    }

    /// <summary>
    /// A player counts as visible inside range and a 70 degree half-angle cone, or in close
    /// awareness, and also needs an unblocked ray from the eye.
    /// </summary>
    private bool IsTargetVisible(PlayerControllerB player, float range)
    {
        Vector3 playerCenter = GetPlayerCenter(player);
        Vector3 offset = playerCenter - eye.position;
        float distanceSqr = offset.sqrMagnitude;
        float rangeSqr = range * range;
        bool closeAwareness = !player.isCrouching
            && (player.transform.position - transform.position).sqrMagnitude
                <= closeAwarenessRange * closeAwarenessRange;
        if (!closeAwareness)
        {
            if (distanceSqr > rangeSqr)
            {
                return false;
            }

            const float maxAngle = 70f;
            float dot = Vector3.Dot(eye.forward, offset);
            float minCos = Mathf.Cos(maxAngle * Mathf.Deg2Rad);
            // Avoids a square root by comparing squares: cos 70° is about 0.342, so at distance 5
            // the dot product must reach about 1.71. The dot <= 0 test rejects targets behind,
            // since squaring loses the sign.
            if (dot <= 0f || dot * dot < minCos * minCos * distanceSqr)
            {
                return false;
            }
        }

        // A target almost at the eye counts as seen, which also avoids dividing by near zero when
        // normalizing.
        float distance = Mathf.Sqrt(distanceSqr);
        return distance <= 0.001f
            || Physics.RaycastNonAlloc(
                eye.position,
                offset / distance,
                lineOfSightHits,
                distance,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore
            ) == 0;
    }

    /// <summary>
    /// The player's gameplay camera position is used as the point the eye aims at.
    /// </summary>
    private Vector3 GetPlayerCenter(PlayerControllerB player)
        => player.gameplayCamera.transform.position;

    private void StopAlarmLoop()
    {
        if (alarmLoopSource.isPlaying)
        {
            AudioTools.Stop(alarmLoopSource, false);
        }
    }

    private void StopWalkLoop()
    {
        if (creatureSFX.isPlaying)
        {
            AudioTools.Stop(creatureSFX, false);
        }
    }

    internal void ListenSoundFromAnimationEvent()
    {
        AudioTools.PlayOneShot(creatureVoice, listenClip);
    }

    /// <summary>
    /// These guards make a late animation event do nothing if the state changed or the bell died
    /// meanwhile.
    /// </summary>
    internal void ListenFinishedFromAnimationEvent()
    {
        if (IsOwner && !isEnemyDead && bellState == BellState.Listen)
        {
            BeginIdle();
        }
    }

    internal void HideFinishedFromAnimationEvent()
    {
        if (IsOwner && !isEnemyDead && bellState == BellState.Hide)
        {
            SetState(BellState.Hidden);
        }
    }

    internal void UnhideFinishedFromAnimationEvent()
    {
        if (IsOwner && !isEnemyDead && bellState == BellState.Unhide)
        {
            BeginIdle();
        }
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void SyncBellStateServerRpc(int state)
    {
        // RPCs arriving while networking is shut down are ignored.
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        SyncBellStateClientRpc(state);
    }

    /// <summary>
    /// Non-owners write the state field directly instead of using SetState, so no RPC is echoed
    /// back.
    /// </summary>
    [Rpc(SendTo.NotOwner)]
    private void SyncBellStateClientRpc(int state)
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        bellState = (BellState)state;
        ApplyState(bellState);
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void PlayHurtSoundServerRpc()
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        PlayHurtSoundClientRpc();
    }

    [Rpc(SendTo.NotOwner)]
    private void PlayHurtSoundClientRpc()
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        AudioTools.PlayOneShot(creatureVoice, hurtClip);
    }

    /// <summary>
    /// Values are cast to int for the state RPCs, so each number must mean the same state on every
    /// peer.
    /// </summary>
    private enum BellState
    {
        None = -1,
        Idle = 0,
        Wander = 1,
        Listen = 2,
        Hide = 3,
        Hidden = 4,
        Unhide = 5,
        Alarm = 6
    }
}
