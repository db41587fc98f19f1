/*
 * Drives a flying enemy that leaps onto a player's face, drills them for damage at a fixed
 * interval, then drops off and resumes chasing or idling. The owner makes every decision: it
 * starts the leap, checks whether the grab can go ahead, and detaches early when conditions fail.
 * Each change is sent through a server relay to all peers, so every copy runs the same local step.
 * While attached, every peer re-poses the enemy onto the victim's face each frame. Animation
 * events move the grab forward, from drilling to detaching and then landing.
 */
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.Compat;
using TemporalStormWeather.ScriptableObjects;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Enemies;

public class CorruptLocustEnemyAI : LocustEnemyBase
{
    [Header("Attack")]
    [SerializeField]
    [Min(0f)]
    private float attackRange = 2.25f;

    [SerializeField]
    [Min(0.01f)]
    private float leapMoveSeconds = 0.25f;

    [SerializeField]
    [Min(0f)]
    private float drillDamageIntervalSeconds = 0.65f;

    [SerializeField]
    [Min(0f)]
    private int drillDamage = 5;

    [SerializeField]
    [Min(0f)]
    private float attackCooldownSeconds = 8f;

    [Header("Face Grab")]
    [SerializeField]
    private Vector3 faceLocalPosition = new Vector3(0f, -1.15f, 1.35f);

    [SerializeField]
    private Vector3 faceLocalEulerAngles = new Vector3(0f, 180f, 0f);

    [Header("Audio")]
    [SerializeField]
    private LocustAudioLibrary audioProfile;

    /// <summary>
    /// Non-null on every peer for as long as the enemy is attached, from StartGrab until
    /// DetachFromGrabLocal.
    /// </summary>
    private PlayerControllerB grabbedPlayer;
    /// <summary>
    /// The victim, kept through the landing animation so FinishGrabLanding can decide whether to
    /// chase them again.
    /// </summary>
    private PlayerControllerB releasedPlayer;
    /// <summary>
    /// Set only on the owner, by StartLeapMovement. Non-owners get only the leap pose and leave
    /// this null.
    /// </summary>
    private PlayerControllerB leapTarget;
    private ulong grabbedPlayerClientId;
    private Vector3 leapStartPosition;
    private Vector3 leapTargetPosition;
    private Quaternion leapStartRotation;
    private Quaternion leapTargetRotation;
    private float leapMoveTimer;
    private float drillDamageTimer;
    private bool movingToGrab;
    private bool landingFromGrab;
    /// <summary>
    /// Records whether the nav agent was enabled when the grab began, so DetachFromGrabLocal
    /// re-enables only an agent that the grab itself turned off.
    /// </summary>
    private bool agentDisabledByGrab;

    internal bool drillActive;

    protected override string EnemyLogName => "Corrupt Locust";
    protected override LocustAudioLibrary AudioProfile => audioProfile;
    protected override bool UsesHurtState => true;
    protected override float AttackRange => attackRange;
    protected override float AttackCooldownSeconds => attackCooldownSeconds;
    /// <summary>
    /// Turning toward the target is suppressed while attached or mid-leap, because the leap and
    /// face pose set the rotation directly.
    /// </summary>
    protected override bool RotateTowardTargetThisFrame =>
        grabbedPlayer == null &&
        !movingToGrab &&
        (locustState == LocustState.Attack || (locustState == LocustState.Chase && attackCooldownTimer <= 0f));
    protected override float TargetTurnDegreesPerSecond => locustState == LocustState.Attack ? 540f : 360f;

    public override void Update()
    {
        // When not attached, the base AI runs and any leap in progress keeps interpolating. The
        // grab branch skips the base update entirely.
        if (grabbedPlayer == null)
        {
            base.Update();
            UpdateLeapMovement();
            return;
        }

        // The pose is refreshed on every peer, but only the owner checks detach conditions and
        // drives damage.
        UpdateGrabPosition();
        if (!IsOwner)
            return;

        if (!CanStayAttachedToPlayer(grabbedPlayer))
        {
            CancelGrab();
            return;
        }

        if (!drillActive)
            return;

        // The timer starts at 0 when drilling begins, so the first hit lands on the first owner
        // frame. After that, drillDamage (default 5) is dealt every drillDamageIntervalSeconds
        // (default 0.65 s).
        drillDamageTimer -= Time.deltaTime;
        if (drillDamageTimer > 0f)
            return;

        drillDamageTimer = drillDamageIntervalSeconds;
        if (IsServer)
            DamageGrabbedPlayerClientRpc(grabbedPlayerClientId);
        else
            DamageGrabbedPlayerServerRpc(grabbedPlayerClientId);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // A hit interrupts a grab, a leap or a landing on the owner before the base class handles
        // the damage.
        if (IsOwner && (grabbedPlayer != null || movingToGrab || landingFromGrab))
            CancelGrab();

        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Every peer clears its own grab state here, whoever owns the enemy. Only the owner also
        // broadcasts the stop, so peers that skip this local path still detach.
        if (grabbedPlayer != null || movingToGrab || landingFromGrab)
        {
            if (IsOwner)
            {
                if (IsServer)
                    StopGrabClientRpc();
                else
                    StopGrabServerRpc();
            }

            StopGrabLocal();
        }

        base.KillEnemy(destroy);
    }

    protected override bool CanStartAttack(PlayerControllerB player, Vector3 flatDirectionToPlayer)
    {
        // A new attack cannot begin while attached or still landing from the last grab.
        return grabbedPlayer == null && !landingFromGrab && base.CanStartAttack(player, flatDirectionToPlayer);
    }

    protected override bool ShouldHoldChasePosition(PlayerControllerB player)
    {
        if (attackCooldownTimer > 0f)
            return base.ShouldHoldChasePosition(player);

        // When the cooldown is over, the enemy stops closing in once the player is in range and
        // visible, so the attack can start from there.
        return IsInAttackRange(player) && HasSightToTarget(player);
    }

    protected override Vector3 GetChaseDestination(PlayerControllerB player)
    {
        // Off cooldown, the enemy heads straight at the player. On cooldown, it keeps attackRange
        // away along the flat line toward itself. Example: enemy at (5,0,0) and player at the
        // origin gives a destination of (2.25,0,0).
        if (attackCooldownTimer <= 0f)
            return player.transform.position;

        Vector3 awayFromPlayer = transform.position - player.transform.position;
        awayFromPlayer.y = 0f;
        // If the enemy sits exactly over the player, there is no direction to use, so it falls
        // back to behind the player. If that is also degenerate, the player's own position is
        // used.
        if (awayFromPlayer.sqrMagnitude <= 0.0001f)
        {
            awayFromPlayer = -player.transform.forward;
            awayFromPlayer.y = 0f;
        }

        return awayFromPlayer.sqrMagnitude <= 0.0001f
            ? player.transform.position
            : player.transform.position + awayFromPlayer.normalized * attackRange;
    }

    protected override void OnStartingAttack(PlayerControllerB player)
    {
        FaceTarget(player.transform.position);
    }

    protected override void UpdateAttack(float deltaTime)
    {
        // Waits until no grab, leap or landing is running and the base animation has finished.
        // Then it returns to chasing a still-targetable player, or goes idle.
        if (grabbedPlayer != null || landingFromGrab || movingToGrab || !baseAnimationFinished)
            return;

        if (targetPlayer != null && PlayerIsTargetable(targetPlayer, false, false, true))
        {
            SetState(LocustState.Chase);
            MoveToCurrentTarget();
        }
        else
        {
            targetPlayer = null;
            SetState(LocustState.Idle);
        }
    }

    protected override void OnAttackAnimationHit()
    {
        if (leapTarget != null)
            StartGrabForPlayer(leapTarget);
    }

    protected override void OnAttackAnimationFinished()
    {
        // Makes one last grab attempt at the end of the attack animation. If that fails, the leap
        // state is cleared. The base handling is skipped while a grab or landing holds the state.
        if (leapTarget != null && StartGrabForPlayer(leapTarget))
            return;

        movingToGrab = false;
        leapTarget = null;
        if (grabbedPlayer != null || landingFromGrab)
            return;

        base.OnAttackAnimationFinished();
    }

    internal void StartLeapMovement()
    {
        // Only the owner starts a leap, and only toward a current, targetable target.
        if (!IsOwner)
            return;
        if (targetPlayer == null)
            return;
        if (!PlayerIsTargetable(targetPlayer, false, false, true))
            return;

        Vector3 lookPosition = transform.position + Vector3.up * 0.45f;
        // With the default attackRange of 2.25, ceil(4.25) gives 5 allowed obstructions for the
        // player's line-of-sight test to the enemy's raised position.
        int allowedObstructions = Mathf.CeilToInt(attackRange + 2f);
        if (!targetPlayer.HasLineOfSightToPosition(lookPosition, 70f, allowedObstructions, -1f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
            return;

        leapTarget = targetPlayer;
        // The destination is computed once from the target's current face pose. After this the
        // leap flies to a fixed point and does not track the player.
        GetFaceGrabPose(leapTarget, out leapTargetPosition, out leapTargetRotation);
        BeginLeapMovement(transform.position, transform.rotation, leapTargetPosition, leapTargetRotation);
        // Non-owners receive the same start and end poses, so every peer interpolates an identical
        // path.
        StartLeapMovementClientRpc(leapStartPosition, leapStartRotation, leapTargetPosition, leapTargetRotation);
    }

    private void BeginLeapMovement(
        Vector3 startPosition,
        Quaternion startRotation,
        Vector3 targetPosition,
        Quaternion targetRotation)
    {
        leapStartPosition = startPosition;
        leapStartRotation = startRotation;
        leapTargetPosition = targetPosition;
        leapTargetRotation = targetRotation;
        leapMoveTimer = 0f;
        movingToGrab = true;
    }

    private void UpdateLeapMovement()
    {
        if (!movingToGrab)
            return;

        leapMoveTimer += Time.deltaTime;
        // Mathf.SmoothStep clamps its input, so t eases from 0 to 1 and then holds at 1. Example:
        // 0.125 s into a 0.25 s leap gives a ratio of 0.5 and t = 0.5, which is halfway.
        float t = Mathf.SmoothStep(0f, 1f, leapMoveTimer / leapMoveSeconds);
        transform.SetPositionAndRotation(
            Vector3.Lerp(leapStartPosition, leapTargetPosition, t),
            Quaternion.Slerp(leapStartRotation, leapTargetRotation, t));

        if (t >= 1f)
        {
            movingToGrab = false;
            // Reaching the face triggers the grab attempt on the owner. Other peers simply stop
            // interpolating and wait for the grab RPC.
            if (IsOwner && leapTarget != null)
                StartGrabForPlayer(leapTarget);
        }
    }

    private bool StartGrabForPlayer(PlayerControllerB player)
    {
        if (!IsOwner)
            return false;
        if (grabbedPlayer != null)
            return false;
        if (landingFromGrab)
            return false;
        if (!PlayerIsTargetable(player, false, false, true))
            return false;

        // After the leap, the enemy already sits at the face. The line-of-sight check is therefore
        // made from where the leap started, not from the current position.
        Vector3 lookPosition = leapTarget == player ? leapStartPosition + Vector3.up * 0.45f : transform.position + Vector3.up * 0.45f;
        int allowedObstructions = Mathf.CeilToInt(attackRange + 2f);
        if (!player.HasLineOfSightToPosition(lookPosition, 70f, allowedObstructions, -1f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
            return false;
        // Only one locust may be attached to a player at a time.
        if (LocustEnemyBase.PlayerHasAnotherAttachedLocust(player.playerClientId, this))
            return false;

        targetPlayer = player;
        grabbedPlayerClientId = player.playerClientId;
        attackDamageDone = true;
        // The server sends directly to all peers. A non-server owner relays through the server,
        // which then sends to all peers. Every grab RPC pair below follows this pattern.
        if (IsServer)
            StartGrabClientRpc(grabbedPlayerClientId);
        else
            StartGrabServerRpc(grabbedPlayerClientId);

        return true;
    }

    private bool CanStayAttachedToPlayer(PlayerControllerB player)
    {
        // Fails when the enemy is dead or stunned, or when the player is dead, uncontrolled, being
        // ship-teleported, or has sunk to 0.73 or deeper.
        return !isEnemyDead &&
               stunNormalizedTimer <= 0f &&
               player.isPlayerControlled &&
               !player.isPlayerDead &&
               player.shipTeleporterId <= 0 &&
               player.sinkingValue < 0.73f;
    }

    private void StartGrab(ulong playerClientId)
    {
        if (StartOfRound.Instance == null)
            return;

        // The client id is used directly as an index into allPlayerScripts. Ids outside the array
        // are ignored.
        int playerIndex = (int)playerClientId;
        if (playerIndex < 0 || playerIndex >= StartOfRound.Instance.allPlayerScripts.Length)
            return;
        // This is checked again on each peer because two locusts may both pass the owner-side
        // check before either attach arrives. The loser backs off, and its owner starts a cooldown
        // and goes back to chasing.
        if (LocustEnemyBase.PlayerHasAnotherAttachedLocust(playerClientId, this))
        {
            movingToGrab = false;
            leapTarget = null;
            if (IsOwner)
            {
                attackCooldownTimer = attackCooldownSeconds;
                SetState(LocustState.Chase);
            }
            return;
        }

        LocustEnemyBase.AttachLocustToPlayer(playerClientId, this);
        grabbedPlayer = StartOfRound.Instance.allPlayerScripts[playerIndex];
        grabbedPlayerClientId = playerClientId;
        releasedPlayer = null;
        movingToGrab = false;
        landingFromGrab = false;
        leapTarget = null;
        drillDamageTimer = 0f;
        drillActive = false;
        agentDisabledByGrab = agent.enabled;
        // The nav agent and body collider are turned off so that direct transform writes can pin
        // the enemy to the face without fighting navigation.
        agent.enabled = false;
        bodyCollider.enabled = false;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;

        // The "grab" animation fires the drill, detach and landing events that drive the rest of
        // the grab.
        StartBaseAnimation(LocustState.Attack, "grab", 0f, AnimationPlayback.Event, true, 0f);
        UpdateGrabPosition();
        AudioTools.PlayOneShot(creatureSFX, AudioProfile.grab);
    }

    private void StartGrabLanding()
    {
        if (grabbedPlayer == null)
            return;

        if (IsServer)
            StartGrabLandingClientRpc();
        else
            StartGrabLandingServerRpc();
    }

    private void StartGrabLandingLocal()
    {
        if (grabbedPlayer == null)
            return;

        drillActive = false;
        StopDrillSound();
        landingFromGrab = true;
        releasedPlayer = grabbedPlayer;
        StartBaseAnimation(LocustState.Attack, "grabland", 0f, AnimationPlayback.Event, true, 0f);
    }

    private void DetachFromGrab()
    {
        if (IsServer)
            DetachFromGrabClientRpc();
        else
            DetachFromGrabServerRpc();
    }

    private void DetachFromGrabLocal()
    {
        // These values are captured before the fields are cleared. The detach position is taken
        // from the player's position, because the enemy itself is on their face.
        bool wasGrabbingPlayer = grabbedPlayer != null || landingFromGrab;
        ulong previousClientId = grabbedPlayerClientId;
        Vector3 navigationOrigin = transform.position;
        if (grabbedPlayer != null)
            navigationOrigin = grabbedPlayer.transform.position;

        grabbedPlayer = null;
        drillActive = false;
        movingToGrab = false;
        StopDrillSound();
        if (wasGrabbingPlayer)
            LocustEnemyBase.ClearAttachedLocust(previousClientId, this);

        // The collider comes back only if the enemy is still alive.
        bodyCollider.enabled = !isEnemyDead;
        if (!agent.enabled && agentDisabledByGrab)
        {
            // The enemy snaps to a navmesh point within 12 units of that position. If the
            // re-enabled agent still isn't on the navmesh, it is switched off again.
            if (RoundManager.Instance != null)
                transform.position = RoundManager.Instance.GetNavMeshPosition(navigationOrigin, RoundManager.Instance.navHit, 12f, agentMask);
            agent.enabled = true;
            if (agent.isOnNavMesh)
                agent.isStopped = true;
            else
                agent.enabled = false;
            agentDisabledByGrab = false;
        }
    }

    private void CancelGrab()
    {
        // This is evaluated before StopGrabLocal clears grabbedPlayer. When the grab ended because
        // the player became invalid, the target is dropped and the enemy goes idle.
        bool allowTargetReacquisition = grabbedPlayer == null ||
                                        grabbedPlayer.isPlayerDead ||
                                        grabbedPlayer.shipTeleporterId > 0 ||
                                        !CanStayAttachedToPlayer(grabbedPlayer);
        if (IsServer)
            StopGrabClientRpc();
        else
            StopGrabServerRpc();

        // The stop is also applied locally at once, so the owner's state is already cleared before
        // the following state choice.
        StopGrabLocal();
        attackCooldownTimer = attackCooldownSeconds;
        // With no usable agent, the state field is assigned directly instead of going through
        // SetState.
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            targetPlayer = null;
            locustState = LocustState.Idle;
        }
        else if (allowTargetReacquisition)
        {
            targetPlayer = null;
            SetState(LocustState.Idle);
        }
        else
        {
            if (releasedPlayer != null && PlayerIsTargetable(releasedPlayer, false, false, true))
                targetPlayer = releasedPlayer;

            if (targetPlayer != null && PlayerIsTargetable(targetPlayer, false, false, true))
                SetState(LocustState.Chase);
            else
                SetState(LocustState.Idle);
        }
    }

    private void StopGrabLocal()
    {
        DetachFromGrabLocal();
        releasedPlayer = null;
        landingFromGrab = false;
        StopBaseAnimation();
    }

    private void FinishGrabLanding()
    {
        // Runs on every peer, so each clears its landing and animation flags and starts the
        // cooldown. Only the owner then picks the next target.
        if (isEnemyDead || locustState != LocustState.Attack || !landingFromGrab)
            return;

        landingFromGrab = false;
        baseAnimationActive = false;
        baseAnimationFinished = true;
        attackCooldownTimer = attackCooldownSeconds;

        if (!IsOwner)
            return;

        if (releasedPlayer != null && PlayerIsTargetable(releasedPlayer, false, false, true))
        {
            targetPlayer = releasedPlayer;
            SetState(LocustState.Chase);
        }
        else
        {
            targetPlayer = null;
            SetState(LocustState.Idle);
        }
    }

    private void UpdateGrabPosition()
    {
        if (grabbedPlayer == null)
            return;

        GetFaceGrabPose(grabbedPlayer, out Vector3 rootPosition, out Quaternion rootRotation);
        transform.SetPositionAndRotation(rootPosition, rootRotation);
    }

    private void GetFaceGrabPose(PlayerControllerB player, out Vector3 rootPosition, out Quaternion rootRotation)
    {
        // The local player is posed against their gameplay camera, so the locust sits in front of
        // their own view. Other players use the head transform.
        Transform grabReference = player == GameNetworkManager.Instance.localPlayerController
            ? player.gameplayCamera.transform
            : player.playerGlobalHead;

        // With the default offsets, the enemy sits 1.35 units forward of and 1.15 below the
        // reference, turned 180° about Y to face back toward the player.
        rootRotation = grabReference.rotation * Quaternion.Euler(faceLocalEulerAngles);
        rootPosition = grabReference.TransformPoint(faceLocalPosition);
    }

    internal void DrillStartFromAnimationEvent()
    {
        // Damage ticks in Update only while drillActive is set, and this event is what sets it.
        if (isEnemyDead || grabbedPlayer == null)
            return;

        drillActive = true;
        drillDamageTimer = 0f;
        AudioTools.PlayOneShot(creatureSFX, AudioProfile.drillPierce);
    }

    internal void DrillSoundFromAnimationEvent()
    {
        AudioClip clip = AudioProfile.drill;
        if (creatureSFX == null || clip == null)
            return;

        // The drill clip is swapped in with looping turned off.
        creatureSFX.loop = false;
        AudioTools.SwapClip(creatureSFX, clip, true);
    }

    private void StopDrillSound()
    {
        // Stops the audio only if the drill clip is the one loaded, so other sounds such as the
        // grab clip are left playing.
        if (creatureSFX == null || creatureSFX.clip != AudioProfile.drill)
            return;

        AudioTools.Stop(creatureSFX, false);
    }

    internal void GrabFinishedFromAnimationEvent()
    {
        // Animation events fire on every peer, but only the owner turns this one into a broadcast.
        if (!IsOwner || grabbedPlayer == null)
            return;

        StartGrabLanding();
    }

    internal void GrabDetachFromAnimationEvent()
    {
        if (!IsOwner || grabbedPlayer == null)
            return;

        DetachFromGrab();
    }

    internal void GrabLandFinishedFromAnimationEvent()
    {
        FinishGrabLanding();
    }

    /// <summary>
    /// The owner has already started its own leap, so this goes only to the other peers.
    /// </summary>
    [Rpc(SendTo.NotOwner)]
    private void StartLeapMovementClientRpc(
        Vector3 startPosition,
        Quaternion startRotation,
        Vector3 targetPosition,
        Quaternion targetRotation)
    {
        BeginLeapMovement(startPosition, startRotation, targetPosition, targetRotation);
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void StartGrabClientRpc(ulong playerClientId)
    {
        StartGrab(playerClientId);
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void StartGrabLandingClientRpc()
    {
        StartGrabLandingLocal();
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void DetachFromGrabClientRpc()
    {
        DetachFromGrabLocal();
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void StopGrabClientRpc()
    {
        StopGrabLocal();
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void DamageGrabbedPlayerClientRpc(ulong playerClientId)
    {
        // Each peer checks that it is still drilling the same player. Damage is then applied only
        // by the client whose local player is the victim.
        if (!drillActive || grabbedPlayer == null || grabbedPlayer.playerClientId != playerClientId)
            return;

        PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
        if (localPlayer.playerClientId != playerClientId || !PlayerIsTargetable(localPlayer, false, false, true))
            return;

        localPlayer.DamagePlayer(drillDamage, true, true, CauseOfDeath.Stabbing, 0, false, default);

        // When the Coroner mod is present, a death from this damage is recorded as a
        // corrupt-locust death.
        if (Plugin.hasCoroner)
        {
            CoronerCompat.SetCorruptLocustDeathIfKilled(localPlayer);
        }
    }

    /// <summary>
    /// Ownership is not required because a non-server owner must be able to call this relay on the
    /// server.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void DamageGrabbedPlayerServerRpc(ulong playerClientId)
    {
        DamageGrabbedPlayerClientRpc(playerClientId);
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void StartGrabServerRpc(ulong playerClientId)
    {
        StartGrabClientRpc(playerClientId);
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void StartGrabLandingServerRpc()
    {
        StartGrabLandingClientRpc();
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void DetachFromGrabServerRpc()
    {
        DetachFromGrabClientRpc();
    }

    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void StopGrabServerRpc()
    {
        StopGrabClientRpc();
    }
}
