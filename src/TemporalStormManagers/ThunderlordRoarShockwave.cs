/*
 * Drives a shockwave effect: Play resets its per-run state, then callers shove and shake the local
 * player or, on the server, sweep a sphere to push vehicles and mark outdoor items via
 * TemporalInstabilityManager RPCs. Play must run first, because it clears the two id sets that
 * limit each vehicle and item to one hit per run, and it sets the effects flags that gate item
 * sweeps. Both sweeps take their center and radius from the caller and reuse fixed collider
 * buffers. Each shove restarts a screen-shake coroutine that clears the screen effect and its own
 * handle when it ends.
 */
using System.Collections;
using System.Collections.Generic;
using HatLib.Tools;
using TemporalStormWeather.Compat;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers;

public class ThunderlordRoarShockwave : MonoBehaviour
{
    /// <summary>
    /// Used as the bitmask 1 &lt;&lt; 6 = 64 in SweepItems.
    /// </summary>
    private const int PropsLayer = 6;

    internal SphereCollider shockwaveCollider;
    internal AudioSource whooshSource;
    internal LocalPlayerTrigger localPlayerTrigger;
    internal float verticalScale;
    internal float elapsedSeconds;
    internal bool playing;
    internal bool whooshReady;
    internal Coroutine screenShakeCoroutine;
    internal ThunderlordRoarEffects effects;

    /// <summary>
    /// Network object ids already struck in the current run; HashSet.Add returns false for a
    /// repeat, which makes the sweeps skip it.
    /// </summary>
    private readonly HashSet<ulong> affectedItems = new();
    private readonly HashSet<ulong> affectedVehicles = new();
    /// <summary>
    /// OverlapSphereNonAlloc writes at most 512 colliders per query; any beyond that are not
    /// reported.
    /// </summary>
    private readonly Collider[] itemColliders = new Collider[512];
    private readonly Collider[] vehicleColliders = new Collider[512];

    /// <summary>
    /// Gives an empty array when there is no whoosh source.
    /// </summary>
    internal AudioClip[] AudioClips => whooshSource != null ? [whooshSource.clip] : [];

    internal void Play(ThunderlordRoarEffects roarEffects)
    {
        // Turning the object off first means the SetActive(true) below still runs Unity's disable
        // and enable callbacks when it was already active.
        if (gameObject.activeSelf)
            gameObject.SetActive(false);

        gameObject.SetActive(true);

        // With no trigger the object is switched back off and the run state below is left
        // untouched.
        if (localPlayerTrigger == null)
        {
            gameObject.SetActive(false);
            return;
        }

        elapsedSeconds = 0f;
        affectedItems.Clear();
        affectedVehicles.Clear();
        effects = roarEffects;
        // Starts with zero width on X and Z while keeping the configured vertical scale.
        transform.localScale = new Vector3(0f, verticalScale, 0f);
        playing = true;

        Log.Debug("Thunderlord roar shockwave started");
    }

    /// <summary>
    /// Dead, indoor and ship-room players are ignored; players in a vehicle skip the push but still
    /// get the shake and whoosh.
    /// </summary>
    internal void ShoveLocalPlayer(Collider other)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory ||
            player.isInHangarShipRoom)
            return;

        var playerParent = player.transform.parent;
        var vehicle = playerParent != null
            ? playerParent.GetComponent<VehicleController>()
            : null;

        if (!player.inVehicleAnimation &&
            vehicle is not { } &&
            !(Plugin.hasScandalLib && ScandalLibCompat.IsPlayerInVehicle(player)))
        {
            // Only the horizontal direction is used; a player within 0.01 units of the center
            // (sqrMagnitude 0.0001) has no usable direction, so the method returns and also skips
            // the shake and sound.
            var offset = player.transform.position - transform.position;
            offset.y = 0f;
            if (offset.sqrMagnitude <= 0.0001f)
                return;

            player.externalForceAutoFade += offset.normalized * TemporalStorm.ThunderlordShockwaveShoveForce;
            Log.Debug("Thunderlord roar shockwave shoved the local player");
        }

        // The stored handle lets a new shove replace a shake already in progress.
        this.Restart(ref screenShakeCoroutine, ShakeScreen());
        if (whooshReady)
            AudioHelpers.PlayOneShot(whooshSource, whooshSource.clip);
    }

    internal void SweepVehicles(Vector3 center, float radius)
    {
        // Only the server pushes vehicles; clients rely on the RPC.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            return;

        var vehicleCount = Physics.OverlapSphereNonAlloc(center, radius, vehicleColliders,
            LayerMask.GetMask("Vehicle", "PhysicsObject", "Triggers"), QueryTriggerInteraction.Collide);

        for (var i = 0; i < vehicleCount; i++)
        {
            var collider = vehicleColliders[i];
            var vehicle = collider.GetComponentInParent<VehicleController>();
            // The Add call comes last, so an id is recorded only after every other check has
            // passed.
            if (vehicle == null ||
                vehicle.magnetedToShip ||
                vehicle.mainRigidbody == null ||
                vehicle.NetworkObject == null ||
                !vehicle.NetworkObject.IsSpawned ||
                !affectedVehicles.Add(vehicle.NetworkObject.NetworkObjectId))
            {
                continue;
            }

            // Uses the shockwave's own position and facing, not the sweep center passed in.
            TemporalInstabilityManager.Instance.PushCruiserFromShockwaveRpc(vehicle.NetworkObject, transform.position,
                transform.forward);
        }
    }

    internal void SweepItems(Vector3 center, float radius)
    {
        // Skips the whole sweep unless at least one ItemEffects flag is set in the effects stored
        // by Play.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer ||
            (effects & ThunderlordRoarEffects.ItemEffects) == 0)
            return;

        var count = Physics.OverlapSphereNonAlloc(center, radius, itemColliders, 1 << PropsLayer,
            QueryTriggerInteraction.Collide);
        for (var i = 0; i < count; i++)
        {
            var collider = itemColliders[i];
            if (collider == null || !collider.CompareTag("PhysicsProp"))
                continue;

            var item = collider.GetComponentInParent<GrabbableObject>();
            if (item == null || item.isInFactory || item.isInShipRoom || item.isHeld || item.isPocketed ||
                item.NetworkObject == null || !item.NetworkObject.IsSpawned ||
                !affectedItems.Add(item.NetworkObject.NetworkObjectId))
            {
                continue;
            }

            TemporalInstabilityManager.Instance.AddShockwaveItemEffectRpc(item.NetworkObject, item.scrapValue);
            Log.Debug($"Thunderlord shockwave struck outdoor item {item.itemProperties.itemName}");
        }

        // Held items fail the isHeld check above, so this second pass catches items held by
        // outdoor players inside the sphere.
        var players = StartOfRound.Instance.allPlayerScripts;
        // Compares squared distances to avoid a square root; a radius of 10 tests against 100.
        var radiusSq = radius * radius;
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory ||
                player.isInHangarShipRoom ||
                (player.transform.position - center).sqrMagnitude > radiusSq)
                continue;

            var item = player.currentlyHeldObjectServer;
            // Requires that the item and player agree on who holds it before applying the effect.
            if (item == null || !item.isHeld || item.isPocketed || item.playerHeldBy != player ||
                item.NetworkObject == null ||
                !item.NetworkObject.IsSpawned || !affectedItems.Add(item.NetworkObject.NetworkObjectId))
            {
                continue;
            }

            TemporalInstabilityManager.Instance.AddShockwaveItemEffectRpc(item.NetworkObject, item.scrapValue);
            Log.Debug($"Thunderlord shockwave struck held outdoor item {item.itemProperties.itemName}");
        }
    }

    /// <summary>
    /// The envelope rises linearly to 1 over attackSeconds and then falls linearly, clamped to
    /// 0..1. At half the attack time it is 0.5, and after attack plus decay it stays at 0 until the
    /// fixed 0.345 s duration ends.
    /// </summary>
    private IEnumerator ShakeScreen()
    {
        const float duration = 0.345f;
        const float attackSeconds = TemporalStorm.ThunderlordShockwaveShakeRiseSeconds;
        const float decaySeconds = TemporalStorm.ThunderlordShockwaveShakeFallSeconds;
        const float maxOffset = TemporalStorm.ThunderlordShockwaveShakeMagnitude;
        // This local hides the field of the same name, so a running shake never changes the
        // shockwave's elapsed time.
        var elapsedSeconds = 0f;
        // Random seeds give each shake its own noise path; PerlinNoise returns 0..1, which is
        // mapped to -1..1 below.
        var seedX = Random.value * 100f;
        var seedY = Random.value * 100f;

        while (elapsedSeconds < duration)
        {
            elapsedSeconds += Time.deltaTime;
            var envelope = elapsedSeconds <= attackSeconds
                ? elapsedSeconds / attackSeconds
                : 1f - (elapsedSeconds - attackSeconds) / decaySeconds;
            var intensity = maxOffset * Mathf.Clamp01(envelope);
            var noiseTime = elapsedSeconds * TemporalStorm.ThunderlordShockwaveShakeFrequency;
            var x = (Mathf.PerlinNoise(seedX, noiseTime) * 2f - 1f) * intensity;
            var y = (Mathf.PerlinNoise(seedY, noiseTime) * 2f - 1f) * intensity;
            ScreenEffectsHelpers.SetShockwave(new Vector3(x, y, 0f), intensity);
            yield return null;
        }

        // Clearing the handle tells the next Restart that no shake is running.
        ScreenEffectsHelpers.ClearShockwave();
        screenShakeCoroutine = null;
    }
}
