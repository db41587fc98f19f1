/*
 * Runs a client-side rust patch whose tiers appear as temporal instability rises. The highest tier
 * reached sets both the damage dealt when the local player enters the trigger and whether standing
 * inside slows them. Slowing is pooled across all rust hazards in static state. Each hazard that
 * currently slows the player joins a shared set. The local player's movement speed is set from the
 * speed saved before slowing, times the smallest multiplier in the set, and restored once the set
 * is empty.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.Compat;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;

namespace TemporalStormWeather.Hazards {
    internal class RustHazard : MonoBehaviour, ITemporalInstability {
        [HeaderAttribute("Damage")]
        [SerializeField]
        private bool canDamagePlayer = true;

        [HeaderAttribute("Movement Slow")]
        [SerializeField]
        [RangeAttribute(0.01f, 1f)]
        private float movementSlowMultiplier = 0.5f;

        /// <summary>
        /// Tier thresholds and effects. The effective tier is the reached one with the largest
        /// start value, not the sum of tiers.
        /// </summary>
        [HeaderAttribute("Groups")]
        [SerializeField]
        private MeshGroup[] meshGroups = {
            new() { StartInstability = 0f, Damage = 0, SlowPlayerMovement = false },
            new() { StartInstability = 20f, Damage = 3, SlowPlayerMovement = false },
            new() { StartInstability = 55f, Damage = 6, SlowPlayerMovement = false },
            new() { StartInstability = 90f, Damage = 10, SlowPlayerMovement = false },
        };

        [SerializeField]
        private Collider damageCollider;

        /// <summary>
        /// Hazards now slowing the local player, shared so overlapping patches apply one combined
        /// slow.
        /// </summary>
        private static readonly HashSet<RustHazard> slowingHazards = new();
        /// <summary>
        /// Reused scratch list for purging destroyed hazards, since a HashSet cannot be modified
        /// while it is enumerated.
        /// </summary>
        private static readonly List<RustHazard> slowingHazardsToRemove = new();

        private bool weatherActive;
        private float instabilityLevel;
        private LocalPlayerTrigger localPlayerTrigger;
        private bool playerInside;
        /// <summary>
        /// Together with originalMovementSpeed and movementSlowApplied, records which player was
        /// slowed and the speed to restore.
        /// </summary>
        private static PlayerControllerB slowedPlayer;
        private static float originalMovementSpeed;
        private static bool movementSlowApplied;
        private bool slowingLocalPlayer;

        private void Awake() {
            for (var i = 0; i < meshGroups.Length; i++) {
                // Force applies the hidden state to renderers whatever the cached flag says.
                meshGroups[i].Show(false, true);
            }

            if (!TemporalStorm.active) {
                Destroy(gameObject);
                return;
            }

            // Without an armed trigger, no enter or exit events fire, so the patch never damages
            // or slows.
            if (canDamagePlayer) {
                localPlayerTrigger = LocalPlayerTrigger.Arm(damageCollider);
            }

            if (localPlayerTrigger != null) {
                localPlayerTrigger.Entered += OnPlayerEntered;
                localPlayerTrigger.Exited += OnPlayerExited;
            }

            if (RoundManager.Instance != null && TemporalStorm.active) {
                weatherActive = true;
                TemporalInstabilityAPI.Register(this, TemporalInstabilityFeed.Client);

                for (var i = 0; i < meshGroups.Length; i++) {
                    meshGroups[i].ShowForInstability(instabilityLevel);
                }

                // Re-applies the slow if the local player is already inside when the storm becomes
                // active.
                if (playerInside) {
                    UpdatePlayerSlow(GameNetworkManager.Instance.localPlayerController);
                }
            }

            if (StartOfRound.Instance != null) {
                StartOfRound.Instance.playerTeleportedEvent.AddListener(OnPlayerTeleported);
            }
        }

        private void OnDestroy() {
            if (StartOfRound.Instance != null) {
                StartOfRound.Instance.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
            }

            if (weatherActive) {
                weatherActive = false;
                TemporalInstabilityAPI.Unregister(this);
            }

            if (localPlayerTrigger != null) {
                localPlayerTrigger.Entered -= OnPlayerEntered;
                localPlayerTrigger.Exited -= OnPlayerExited;
            }
            playerInside = false;
            // Clears this hazard's part in the shared slow, so the player's speed is restored if
            // this was the last hazard slowing them.
            UpdatePlayerSlow(GameNetworkManager.Instance.localPlayerController);
        }

        public void SetTemporalInstabilityLevel(float value) {
            instabilityLevel = Utility.ClampInstability(value);

            for (var i = 0; i < meshGroups.Length; i++) {
                meshGroups[i].ShowForInstability(instabilityLevel);
            }

            if (playerInside) {
                UpdatePlayerSlow(GameNetworkManager.Instance.localPlayerController);
            }
        }

        private void OnPlayerEntered(Collider playerCollider) {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            // Players in the ship room and colliders other than the local player's are ignored.
            if (player == null || player.isInHangarShipRoom || !LocalPlayerCollider.Matches(playerCollider)) {
                return;
            }

            playerInside = true;
            UpdatePlayerSlow(player);

            // Damage is dealt once per entry. Example: at level 60 with the default tiers, the
            // tier starting at 55 wins and deals 6. At 10, only the tier starting at 0 is reached
            // and deals 0, so nothing is dealt.
            var damage = HighestInstabilityGroup()?.Damage ?? 0;
            if (damage <= 0) {
                return;
            }

            player.DamagePlayer(damage);

            if (Plugin.hasCoroner) {
                CoronerCompat.SetRustHazardDeathIfKilled(player);
            }
        }

        private void OnPlayerExited(Collider playerCollider) {
            if (!LocalPlayerCollider.Matches(playerCollider)) {
                return;
            }

            playerInside = false;
            UpdatePlayerSlow(GameNetworkManager.Instance.localPlayerController);
        }

        /// <summary>
        /// Only the local player's teleport matters. The inside flag is cleared and the slow
        /// re-evaluated without waiting for an exit callback.
        /// </summary>
        private void OnPlayerTeleported(PlayerControllerB player) {
            if (GameNetworkManager.Instance.localPlayerController != player) {
                return;
            }

            playerInside = false;
            UpdatePlayerSlow(GameNetworkManager.Instance.localPlayerController);

            if (localPlayerTrigger != null) {
                // Disabling and then re-enabling the trigger component restarts it after the
                // inside state was cleared by hand.
                localPlayerTrigger.enabled = false;
                localPlayerTrigger.enabled = true;
            }
        }

        /// <summary>
        /// Picks the reached tier with the largest start value. Because ties are not skipped, a
        /// later group with an equal start value replaces an earlier one. Returns null when the
        /// level is below every start value, which callers treat as no damage and no slow.
        /// </summary>
        private MeshGroup HighestInstabilityGroup() {
            var highestInstability = -1f;
            MeshGroup highestInstabilityGroup = null;

            for (var i = 0; i < meshGroups.Length; i++) {
                MeshGroup group = meshGroups[i];
                if (instabilityLevel < group.StartInstability || group.StartInstability < highestInstability) {
                    continue;
                }

                highestInstability = group.StartInstability;
                highestInstabilityGroup = group;
            }

            return highestInstabilityGroup;
        }

        private void UpdatePlayerSlow(PlayerControllerB player) {
            if (player == null) {
                return;
            }

            // The slow needs the player outside the ship, inside the collider, and the effective
            // tier to have SlowPlayerMovement set.
            var slow = !player.isInHangarShipRoom && playerInside && HighestInstabilityGroup()?.SlowPlayerMovement == true;

            if (slowingLocalPlayer == slow) {
                // With no change in membership, the shared speed is still recomputed, which also
                // purges destroyed hazards.
                UpdateSharedSlow(player);
                return;
            }

            slowingLocalPlayer = slow;

            if (!slow) {
                slowingHazards.Remove(this);
            } else {
                slowingHazards.Add(this);
            }

            UpdateSharedSlow(player);
        }

        private static void UpdateSharedSlow(PlayerControllerB player) {
            slowingHazardsToRemove.Clear();

            foreach (RustHazard hazard in slowingHazards) {
                if (hazard == null) {
                    slowingHazardsToRemove.Add(hazard);
                }
            }

            for (var i = 0; i < slowingHazardsToRemove.Count; i++) {
                slowingHazards.Remove(slowingHazardsToRemove[i]);
            }

            // Falls back to the player slowed earlier when none is passed.
            PlayerControllerB targetPlayer = slowedPlayer;
            if (player != null) {
                targetPlayer = player;
            }

            if (targetPlayer == null) {
                return;
            }

            // Once no hazard slows, the saved speed is restored a single time and the bookkeeping
            // cleared.
            if (slowingHazards.Count == 0) {
                if (movementSlowApplied) {
                    targetPlayer.movementSpeed = originalMovementSpeed;
                    movementSlowApplied = false;
                    slowedPlayer = null;
                }

                return;
            }

            // The unslowed speed is captured only when a slow starts or the target player changes,
            // so repeated updates never save an already reduced speed.
            if (!movementSlowApplied || slowedPlayer != targetPlayer) {
                originalMovementSpeed = targetPlayer.movementSpeed;
                slowedPlayer = targetPlayer;
                movementSlowApplied = true;
            }

            var lowestMultiplier = 1f;
            foreach (RustHazard hazard in slowingHazards) {
                if (hazard == null) {
                    continue;
                }

                // Overlapping slows do not stack. Example: multipliers 0.5 and 0.3 with a saved
                // speed of 5 give 5 × 0.3 = 1.5.
                lowestMultiplier = Mathf.Min(lowestMultiplier, hazard.movementSlowMultiplier);
            }

            targetPlayer.movementSpeed = originalMovementSpeed * lowestMultiplier;
        }

        [Serializable]
        private class MeshGroup {
            public Transform Root;
            [RangeAttribute(0f, 100f)]
            public float StartInstability;
            [MinAttribute(0)]
            public int Damage;

            public bool SlowPlayerMovement;

            private bool active = true;

            public void ShowForInstability(float temporalInstabilityLevel) {
                Show(temporalInstabilityLevel >= StartInstability);
            }

            /// <summary>
            /// Force makes the renderer update happen even when the cached flag already matches.
            /// </summary>
            public void Show(bool value, bool force = false) {
                if (!force && active == value) {
                    return;
                }

                active = value;
                HazardHelpers.SetRendererVisibility(Root, active);
            }
        }
    }
}
