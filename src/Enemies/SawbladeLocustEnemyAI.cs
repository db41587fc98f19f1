/*
 * A saw-armed locust variant built on LocustEnemyBase through overrides. A cooldown, range and
 * sight test starts an attack. Each attack update then re-attacks, chases or idles. An
 * animation-event hit sends a damage check to every client. Each client tests only its own local
 * player against a sphere in front of the attacker, blocked by any geometry along the line to the
 * player. It then damages that player locally and tags a Coroner cause when that mod is present.
 */
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.ScriptableObjects;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Enemies
{
    public class SawbladeLocustEnemyAI : LocustEnemyBase
    {
        [Header("Attack")]
        [SerializeField, Min(0f)]
        private float attackRange = 3.45f;
        [SerializeField, Min(0f)]
        private float attackDamageRange = 0.95f;
        [SerializeField, Min(0f)]
        private float attackCooldownSeconds = 1.5f;
        [SerializeField, Min(0f)]
        private int attackDamage = 15;

        /// <summary>
        /// One-slot buffer reused by the blocking raycast; only whether any hit exists matters.
        /// </summary>
        private readonly RaycastHit[] attackHits = new RaycastHit[1];

        [Header("Audio")]
        [SerializeField]
        private LocustAudioLibrary audioProfile;

        protected override string EnemyLogName => "Sawblade Locust";
        protected override LocustAudioLibrary AudioProfile => audioProfile;
        protected override bool UsesHurtState => true;
        protected override float AttackRange => attackRange;
        protected override float AttackAngleDegrees => 18f;
        protected override bool HoldsAttackRangeDuringCooldown => true;
        protected override float AttackCooldownSeconds => attackCooldownSeconds;

        public override void KillEnemy(bool destroy = false)
        {
            // Stops whatever is still playing on creatureSFX before the base death handling runs.
            AudioTools.Stop(creatureSFX);
            base.KillEnemy(destroy);
        }

        protected override void OnLocustHit(PlayerControllerB playerWhoHit)
        {
            // Audio is only cut when the hit lands mid-attack, which silences a saw sound in
            // progress.
            if (locustState == LocustState.Attack)
            {
                AudioTools.Stop(creatureSFX);
            }

            base.OnLocustHit(playerWhoHit);
        }

        protected override void OnSawSoundFromAnimationEvent()
        {
            AudioTools.PlayOneShot(creatureSFX, AudioProfile.saw);
        }

        protected override bool CanStartAttack(PlayerControllerB player, Vector3 flatDirectionToPlayer)
        {
            // The cheap cooldown test runs first; range and sight are only checked once it passes.
            return attackCooldownTimer <= 0f &&
                IsInAttackRange(player) &&
                HasSightToTarget(player);
        }

        protected override void UpdateAttack(float deltaTime)
        {
            // No decision is made until the current base animation has finished playing.
            if (!baseAnimationFinished)
            {
                return;
            }

            // Three outcomes: attack again if the target is targetable, off cooldown, in range and
            // visible; otherwise chase a still-targetable target; otherwise drop the target and go
            // idle.
            if (targetPlayer != null &&
                PlayerIsTargetable(targetPlayer) &&
                attackCooldownTimer <= 0f &&
                IsInAttackRange(targetPlayer) &&
                HasSightToTarget(targetPlayer))
            {
                attackDamageDone = false;
                FaceTarget(targetPlayer.transform.position);
                SetState(LocustState.Attack);
            }
            else if (targetPlayer != null && PlayerIsTargetable(targetPlayer))
            {
                SetState(LocustState.Chase);
                // When holding position, the agent stops and the idle loop restarts from time 0
                // instead of moving.
                if (ShouldHoldChasePosition(targetPlayer))
                {
                    agent.isStopped = true;
                    moveTowardsDestination = false;
                    StartBaseAnimation(LocustState.Chase, "idle", idleAnimationSeconds, AnimationPlayback.Loop, restart: true, 0f);
                }
                else
                {
                    MoveToCurrentTarget();
                }
            }
            else
            {
                targetPlayer = null;
                SetState(LocustState.Idle);
            }
        }

        protected override void OnAttackAnimationHit()
        {
            if (targetPlayer == null)
            {
                return;
            }

            // Position and facing are captured at the animation event and sent along. Every client
            // then tests the same volume even if the transform moves afterwards.
            Vector3 attackPosition = transform.position;
            Vector3 attackForward = transform.forward;

            // The server broadcasts directly; any other instance goes through the server RPC,
            // which then broadcasts.
            if (IsServer)
            {
                DamagePlayersInSawVolumeClientRpc(attackPosition, attackForward);
            }
            else
            {
                DamagePlayersInSawVolumeServerRpc(attackPosition, attackForward);
            }
        }

        protected override void OnStartingAttack(PlayerControllerB player)
        {

            FaceTarget(player.transform.position);

        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void DamagePlayersInSawVolumeServerRpc(Vector3 attackPosition, Vector3 attackForward)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            DamagePlayersInSawVolumeClientRpc(attackPosition, attackForward);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void DamagePlayersInSawVolumeClientRpc(Vector3 attackPosition, Vector3 attackForward)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            // Each receiving client checks and damages only its own local player.
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            Vector3 volumeForward = attackForward;
            volumeForward.y = 0f;
            // A nearly vertical forward has no usable flat direction, so no volume is built.
            if (volumeForward.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            volumeForward.Normalize();
            // The center sits 2.1 m ahead along the flat forward and 0.45 m up. Facing +Z from the
            // origin, that gives (0, 0.45, 2.1).
            Vector3 volumeCenter = attackPosition + volumeForward * 2.1f + Vector3.up * 0.45f;
            float damageRangeSqr = attackDamageRange * attackDamageRange;
            float rangeSqr = attackRange * attackRange;

            if (!PlayerIsTargetable(localPlayer))
            {
                return;
            }

            Vector3 playerCenter = GetPlayerCenter(localPlayer);
            Vector3 distanceToCenter = playerCenter - volumeCenter;
            // The player is in reach if inside the sphere (default 0.95 m, 0.9025 squared).
            // Failing that, they are in reach if within attackRange on the flat plane (default
            // 3.45 m, about 11.9 squared). Only a player who misses both is spared.
            if (distanceToCenter.sqrMagnitude > damageRangeSqr)
            {
                Vector3 distanceToEnemy = localPlayer.transform.position - attackPosition;
                distanceToEnemy.y = 0f;
                if (distanceToEnemy.sqrMagnitude > rangeSqr)
                {
                    return;
                }
            }

            Vector3 lineFromCenter = playerCenter - volumeCenter;
            float lineFromCenterDistance = lineFromCenter.magnitude;
            // Any collider, room or default geometry between the sphere center and the player
            // cancels the damage. A player closer than 1 mm to the center skips the ray and is
            // hit.
            if (lineFromCenterDistance > 0.001f &&
                Physics.RaycastNonAlloc(
                    volumeCenter,
                    lineFromCenter / lineFromCenterDistance,
                    attackHits,
                    lineFromCenterDistance,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore) > 0)
            {
                return;
            }

            localPlayer.DamagePlayer(
                attackDamage,
                hasDamageSFX: true,
                callRPC: true,
                causeOfDeath: CauseOfDeath.Snipped,
                deathAnimation: 0,
                fallDamage: false,
                force: default);

            // Coroner is optional. The call comes after the damage because the setter only acts on
            // a player who is now dead.
            if (Plugin.hasCoroner)
            {
                TemporalStormWeather.Compat.CoronerCompat.SetSawbladeLocustDeathIfKilled(localPlayer);
            }
        }
    }
}
