/*
 * A melee locust that supplies its audio, attack range, cooldown and turn speed to
 * LocustEnemyBase, which runs the state machine. On the attack hit hook, it takes the locust's
 * current position and facing and sends them through the server to an RPC that runs on every
 * client and the host. Each peer then tests only its own local player against a distance check and
 * an unobstructed line. If both pass, it damages that player locally. Once the attack animation
 * ends, UpdateAttack goes back to Chase if the target can still be targeted, and to Idle
 * otherwise.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TemporalStormWeather.Compat;
using TemporalStormWeather.ScriptableObjects;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Enemies;

public class LocustEnemyAI : LocustEnemyBase
{
    [Header("Audio")]
    [SerializeField]
    private LocustAudioLibrary audioProfile;

    [Header("Attack")]
    [SerializeField]
    [Min(0)]
    private float attackRange = 2.25f;
    [SerializeField]
    [Min(0)]
    private float attackDamageRange = 1.25f;
    [SerializeField]
    [Min(0)]
    private float attackCooldownSeconds = 1.2f;
    [SerializeField]
    [Min(0)]
    private int attackDamage = 7;

    /// <summary>
    /// A one-slot buffer is enough, because only whether anything blocks the line matters, and no
    /// array is allocated per attack.
    /// </summary>
    private readonly RaycastHit[] attackHits = new RaycastHit[1];

    protected override string EnemyLogName => "Locust";
    protected override LocustAudioLibrary AudioProfile => audioProfile;
    protected override bool UsesHurtState => true;
    protected override float AttackRange => attackRange;
    protected override float AttackCooldownSeconds => attackCooldownSeconds;
    protected override bool RotateTowardTargetThisFrame => locustState == LocustState.Chase || locustState == LocustState.Attack;
    /// <summary>
    /// Turns 1.5 times faster while attacking: 90 degrees takes 0.17 s in Attack against 0.25 s in
    /// Chase.
    /// </summary>
    protected override float TargetTurnDegreesPerSecond => locustState == LocustState.Attack ? 540f : 360f;

    protected override bool ShouldHoldChasePosition(PlayerControllerB player)
    {
        // True only when both hold, so a player in range but out of sight is still pursued.
        return IsInAttackRange(player) && HasSightToTarget(player);
    }

    protected override void UpdateAttack(float deltaTime)
    {
        // Stays in Attack until the attack animation has finished, then decides the next state.
        if (!baseAnimationFinished)
        {
            return;
        }

        if (targetPlayer != null && PlayerIsTargetable(targetPlayer))
        {
            SetState(LocustState.Chase);
            MoveToCurrentTarget();
            return;
        }

        // Cleared so Idle does not keep a target that can no longer be targeted.
        targetPlayer = null;
        SetState(LocustState.Idle);
    }

    protected override void OnAttackAnimationHit()
    {
        if (targetPlayer == null)
        {
            return;
        }

        // The pose is taken on the calling peer and sent as arguments, so every client tests
        // against the same position.
        Vector3 attackPosition = transform.position;
        Vector3 attackForward = transform.forward;

        // The server broadcasts directly; any other peer relays through the server RPC, which
        // sends the same broadcast.
        if (IsServer)
        {
            DamagePlayersInAttackRangeClientRpc(attackPosition, attackForward);
            return;
        }

        DamagePlayersInAttackRangeServerRpc(attackPosition, attackForward);
    }

    /// <summary>
    /// RequireOwnership = false lets a client that does not own this object call it.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void DamagePlayersInAttackRangeServerRpc(Vector3 attackPosition, Vector3 attackForward)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }

        DamagePlayersInAttackRangeClientRpc(attackPosition, attackForward);
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void DamagePlayersInAttackRangeClientRpc(Vector3 attackPosition, Vector3 attackForward)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
        Vector3 forward = attackForward;
        // Facing is flattened to the horizontal plane; a near-vertical or zero vector
        // (sqrMagnitude ≤ 0.0001) gives no direction, so no damage is dealt.
        forward.y = 0f;

        if (forward.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        forward.Normalize();
        // The strike point sits 0.85 ahead of the locust's pivot and 0.45 above it.
        Vector3 attackCenter = attackPosition + forward * 0.85f + Vector3.up * 0.45f;
        float damageRange = attackDamageRange * attackDamageRange;
        // Both ranges are squared so they can be compared with sqrMagnitude without a square root:
        // with the defaults, 1.25² = 1.5625, and (2.25 + 1.25)² = 12.25, a horizontal reach of
        // 3.5.
        float attackReach = (attackRange + attackDamageRange) * (attackRange + attackDamageRange);

        if (!PlayerIsTargetable(localPlayer))
        {
            return;
        }

        Vector3 targetCenter = GetPlayerCenter(localPlayer);
        Vector3 toPlayerFromLocust = localPlayer.transform.position - attackPosition;
        toPlayerFromLocust.y = 0f;

        // Skips only when both tests fail: the player's center is farther than 1.25 from the
        // strike point, and the player's feet are more than 3.5 away horizontally, ignoring
        // height.
        if ((targetCenter - attackCenter).sqrMagnitude > damageRange &&
            toPlayerFromLocust.sqrMagnitude > attackReach)
        {
            return;
        }

        Vector3 rayDirection = targetCenter - attackCenter;
        float rayDistance = rayDirection.magnitude;

        // Any non-trigger collider on the mask between the strike point and the player's center
        // cancels the hit; at a distance of 0.001 or less, no ray is cast and the hit lands.
        if (rayDistance > 0.001f &&
            Physics.RaycastNonAlloc(
                attackCenter,
                rayDirection / rayDistance,
                attackHits,
                rayDistance,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore) > 0)
        {
            return;
        }

        // Each peer damages only its own player, so each player is hit once, on the machine that
        // controls them.
        localPlayer.DamagePlayer(attackDamage, true, true, CauseOfDeath.Mauling, 0, false, default);

        if (Plugin.hasCoroner)
        {
            CoronerCompat.SetLocustDeathIfKilled(localPlayer);
        }
    }
}
