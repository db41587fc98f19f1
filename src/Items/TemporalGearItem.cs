/*
 * A holdable gear that, while its local holder keeps the use button down, spins up and scales its
 * particles, shader glow and rust, and looping audio with spin speed. It also asks the server to
 * drain temporal instability. The holder's client drives its own visuals and calls
 * SendServerDrain, which either applies the drain on the host or forwards it through
 * RequestDrainRpc. ShowDrainingRpc mirrors the spin on every other client. On the server a
 * coroutine ticks every 0.2 seconds and drains only while the server's own simulated spin is near
 * maximum. After enough continuous full-spin time it sends BreakGearRpc, which on each client
 * marks the item used up and spawns a ragdoll of the gear, and on the holder's client also
 * despawns the item and damages the holder.
 */
using GameNetcodeStuff;
using HatLib.Tools;
using System;
using System.Collections;
using TemporalStormWeather.API;
using TemporalStormWeather.Compat;
using TemporalStormWeather.Utils;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.Items;

public class TemporalGearItem : GrabbableObject
{
    /// <summary>
    /// Interval of the server drain loop; both the per-second drain and the full-spin timer advance
    /// by this amount per tick.
    /// </summary>
    private const float DrainTickSeconds = 0.2f;

    [Header("Temporal Drain")]
    [SerializeField] private bool requireTemporalStormWeatherForEffects = true;
    [SerializeField] private float instabilityDrainPerSecond = 3f;
    /// <summary>
    /// Fraction of maximum spin speed a tick must reach to count as full spin; with defaults that
    /// is 0.98 × 1440 = 1411.2 degrees per second.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float fullSpinDrainThreshold = 0.98f;
    /// <summary>
    /// Continuous full-spin time before the gear breaks; at 0.2 s per tick the default of 3 s is
    /// roughly 15 consecutive qualifying ticks.
    /// </summary>
    [SerializeField, Min(0f)] private float fullSpinBreakSeconds = 3f;
    [SerializeField, Min(0)] private int fullSpinHealthDamage = 30;

    [Header("Gear Motion")]
    [SerializeField] private Transform gearSpinTransform;
    [SerializeField] private float maximumSpinDegreesPerSecond = 1440f;
    /// <summary>
    /// With defaults, spinning up from rest to 1440 deg/s takes about 1.6 s, while stopping at 2600
    /// deg/s² takes about 0.55 s.
    /// </summary>
    [SerializeField, Min(0f)] private float spinAccelerationDegreesPerSecond = 900f;
    [SerializeField, Min(0f)] private float spinDecelerationDegreesPerSecond = 2600f;

    [Header("Gear Particles")]
    [SerializeField] private ParticleSystem[] spinParticles = Array.Empty<ParticleSystem>();
    [SerializeField, Min(0f)] private float maximumParticleRate = 70f;
    [SerializeField, Min(0f)] private float minimumParticleRate;

    [Header("Gear Audio")]
    [SerializeField] private AudioSource gearAudioSource;
    [SerializeField] private AudioClip gearWindUpClip;
    [SerializeField, Range(0f, 1f)] private float minimumAudioVolume;
    [SerializeField, Range(0f, 1f)] private float maximumAudioVolume = 1f;
    [SerializeField, Min(0f)] private float minimumAudioPitch = 0.45f;
    [SerializeField, Min(0f)] private float maximumAudioPitch = 2.4f;
    [SerializeField] private AudioDistortionFilter gearDistortionFilter;
    [SerializeField, Range(0f, 1f)] private float minimumDistortionLevel;
    [SerializeField, Range(0f, 1f)] private float maximumDistortionLevel = 0.7f;
    [SerializeField] private AudioHighPassFilter gearHighPassFilter;
    [SerializeField, Min(10f)] private float minimumHighPassFrequency = 10f;
    [SerializeField, Min(10f)] private float maximumHighPassFrequency = 1800f;

    [Header("Gear Shader")]
    [SerializeField] private Renderer[] spinMaterialRenderers = Array.Empty<Renderer>();
    [SerializeField, Min(0f)] private float idleGlowStrength = 1f;
    [SerializeField, Min(0f)] private float maximumGlowStrength = 4f;
    [SerializeField, Range(0f, 1f)] private float minimumRustAmount = 0.1f;
    [SerializeField, Range(0f, 1f)] private float maximumRustAmount = 1f;
    /// <summary>
    /// Maps the spin fraction (0 to 1) to the visual amount that drives particles, shader, audio
    /// and the break glow.
    /// </summary>
    [SerializeField] private AnimationCurve spinVisualCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Gear Break")]
    [SerializeField] private TemporalGearRagdoll gearRagdollPrefab;

    [Header("Text")]
    [SerializeField] private string idleTooltipText = "Stabilise";
    [SerializeField] private string drainingTooltipText = "Stabilising";

    [Header("Player Animator")]
    [SerializeField] private PlayerAnimatorSwap playerAnimator = new();

    private readonly PlayerAnimatorTools playerAnimatorTools = new();

    private Coroutine drainCoroutine;
    private Coroutine gearSpinCoroutine;
    /// <summary>
    /// Created in Start and reused for every renderer's temporal shader values.
    /// </summary>
    private MaterialPropertyBlock gearPropertyBlock;

    /// <summary>
    /// Signed speed advanced by SpinGear; on the server the drain loop also reads it to decide
    /// whether a tick is full spin.
    /// </summary>
    private float currentSpinDegreesPerSecond;
    /// <summary>
    /// Server-only accumulated full-spin time; reset whenever a tick falls below the threshold, the
    /// drain pauses, or draining stops.
    /// </summary>
    private float fullSpinServerSeconds;

    /// <summary>
    /// Local holder's input state; guards against starting twice and makes StopDraining a no-op
    /// when not draining.
    /// </summary>
    private bool draining;
    /// <summary>
    /// Tells SpinGear whether to accelerate toward maximum speed or decelerate to rest.
    /// </summary>
    private bool gearSpinActive;
    /// <summary>
    /// Set once by BreakGearRpc; blocks further activation and ends the server loop.
    /// </summary>
    private bool gearBroken;
    /// <summary>
    /// Server-side flag that keeps the drain coroutine running.
    /// </summary>
    private bool serverDraining;

    public override void Start()
    {
        base.Start();

        // Items that start inside the ship lose their radar icon.
        if (isInShipRoom && radarIcon != null)
        {
            Destroy(radarIcon.gameObject);
            radarIcon = null;
        }

        gearPropertyBlock = new MaterialPropertyBlock();

        // The clip loops but is never started here; SpinVisuals plays or stops it depending on the
        // computed volume.
        gearAudioSource.SwapClip(gearWindUpClip);
        gearAudioSource.loop = true;
        gearAudioSource.playOnAwake = false;
    }

    public override void SetControlTipsForItem()
    {
        // Only the local holder's tips are rebuilt, because UpdateTooltip writes into
        // itemProperties.toolTips.
        if (playerHeldBy == null || playerHeldBy != GameNetworkManager.Instance.localPlayerController)
            return;

        UpdateTooltip();

        base.SetControlTipsForItem();
    }

    public override void EquipItem()
    {
        base.EquipItem();

        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = true;
            playerAnimatorTools.SwapHeld(playerHeldBy, playerAnimator);

            Animator bodyAnimator = playerHeldBy.playerBodyAnimator;
            // Clears a use-animation bool that is still set, so a freshly equipped gear does not
            // start in its use pose.
            if (bodyAnimator != null
                && !string.IsNullOrWhiteSpace(itemProperties.useAnim)
                && bodyAnimator.GetBool(itemProperties.useAnim))
            {
                bodyAnimator.SetBool(itemProperties.useAnim, false);
            }
        }

        if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            SetControlTipsForItem();
    }

    public override void GrabItem()
    {
        if (playerHeldBy != null)
            playerAnimatorTools.SwapHeld(playerHeldBy, playerAnimator);

        base.GrabItem();
    }

    public override void PocketItem()
    {
        // Stops the drain and spin before the item leaves the hand. The animator override is
        // restored only after the base call.
        StopDraining();

        if (playerHeldBy.playerBodyAnimator != null
            && !string.IsNullOrWhiteSpace(itemProperties.useAnim))
        {
            playerHeldBy.playerBodyAnimator.SetBool(itemProperties.useAnim, false);
        }

        base.PocketItem();
        playerAnimatorTools.Restore();
    }

    public override void DiscardItem()
    {
        StopDraining();

        if (playerHeldBy.playerBodyAnimator != null
            && !string.IsNullOrWhiteSpace(itemProperties.useAnim))
        {
            playerHeldBy.playerBodyAnimator.SetBool(itemProperties.useAnim, false);
        }

        base.DiscardItem();
        playerAnimatorTools.Restore();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        // Starts only on a button press while not broken. A release (buttonDown false) takes the
        // else branch and stops draining.
        bool start = used && buttonDown && !gearBroken;

        // The holder's use-animation bool follows start. This runs before the local-player check.
        Animator holderBodyAnimator = playerHeldBy.playerBodyAnimator;
        if (holderBodyAnimator != null
            && !string.IsNullOrWhiteSpace(itemProperties.useAnim)
            && holderBodyAnimator.GetBool(itemProperties.useAnim) != start)
        {
            holderBodyAnimator.SetBool(itemProperties.useAnim, start);
        }

        if (playerHeldBy == null || playerHeldBy != GameNetworkManager.Instance.localPlayerController)
            return;

        if (start)
        {
            // A repeated press while already draining is ignored, so no duplicate drain request is
            // sent.
            if (draining)
                return;

            draining = true;
            ShowDraining(true);
            SendServerDrain(true);
            SetControlTipsForItem();
        }
        else
            StopDraining();
    }

    /// <summary>
    /// Safe to call repeatedly: it does work only while draining is set. On the host, stopping
    /// drainCoroutine also stops the server loop, since both share that field.
    /// </summary>
    private void StopDraining()
    {
        if (!draining)
            return;

        draining = false;
        CoroutineTools.Stop(this, ref drainCoroutine);
        ShowDraining(false);
        SendServerDrain(false);

        if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            SetControlTipsForItem();
    }

    /// <summary>
    /// The host applies the drain itself and broadcasts the visuals; a client sends the request to
    /// the server, which does both.
    /// </summary>
    private void SendServerDrain(bool active)
    {
        if (IsServer)
        {
            SetServerDrain(active);
            ShowDrainingRpc(active);
        }
        else
            RequestDrainRpc(active);
    }

    /// <summary>
    /// A start is ignored if a drain is already running, nobody holds the gear, the ship phase is
    /// active, or a required storm is inactive. The visuals still spin in that case, but no
    /// instability is drained.
    /// </summary>
    private void SetServerDrain(bool active)
    {
        if (active)
        {
            if (serverDraining
                || playerHeldBy == null
                || StartOfRound.Instance.inShipPhase
                || requireTemporalStormWeatherForEffects
                && !TemporalStormManagers.TemporalStorm.active)
            {
                return;
            }

            serverDraining = true;
            CoroutineTools.Restart(this, ref drainCoroutine, DrainTemporalInstabilityServer());
        }
        else
        {
            if (!serverDraining)
                return;

            serverDraining = false;
            fullSpinServerSeconds = 0f;
            CoroutineTools.Stop(this, ref drainCoroutine);
        }
    }

    /// <summary>
    /// Runs until the drain flag clears, the holder is gone, or the gear breaks, then resets its
    /// own state.
    /// </summary>
    private IEnumerator DrainTemporalInstabilityServer()
    {
        WaitForSeconds wait = new(DrainTickSeconds);

        while (serverDraining && playerHeldBy != null && !gearBroken)
        {
            // Pauses without exiting: the timer resets each tick, but the loop keeps waiting so
            // draining resumes once the storm starts or the ship phase ends.
            if (StartOfRound.Instance.inShipPhase
                || requireTemporalStormWeatherForEffects && !TemporalStormManagers.TemporalStorm.active)
            {
                fullSpinServerSeconds = 0f;
                yield return wait;
                continue;
            }

            // For example, at 1000 of 1440 deg/s the ratio is about 0.69, which is below 0.98, so
            // the tick only resets the full-spin timer.
            if (!Mathf.Approximately(maximumSpinDegreesPerSecond, 0f)
                && Mathf.Abs(currentSpinDegreesPerSecond) / Mathf.Abs(maximumSpinDegreesPerSecond)
                >= fullSpinDrainThreshold)
            {
                // Default 3 × 0.2 = 0.6 instability removed per tick. A negative rate raises
                // instability by the same amount instead.
                float scaledDrain = instabilityDrainPerSecond * DrainTickSeconds;

                if (scaledDrain > 0f)
                    TemporalInstabilityAPI.ReduceServerInstability(scaledDrain);

                else if (scaledDrain < 0f)
                    TemporalInstabilityAPI.IncreaseServerInstability(-scaledDrain);

                fullSpinServerSeconds += DrainTickSeconds;

                if (fullSpinServerSeconds >= fullSpinBreakSeconds)
                {
                    if (!gearBroken)
                    {
                        // Computed on the server and sent with the break so every client's ragdoll
                        // starts from the same glow and rust.
                        float visualAmount = Mathf.Approximately(maximumSpinDegreesPerSecond, 0f)
                            ? 0f
                            : Mathf.Clamp01(spinVisualCurve.Evaluate(
                                Mathf.Abs(currentSpinDegreesPerSecond)
                                / Mathf.Abs(maximumSpinDegreesPerSecond)));

                        BreakGearRpc(visualAmount);
                    }

                    // Exits without the trailing cleanup; BreakGearRpc clears serverDraining and
                    // the other flags.
                    yield break;
                }
            }
            else
                fullSpinServerSeconds = 0f;

            yield return wait;
        }

        serverDraining = false;
        drainCoroutine = null;
    }

    /// <summary>
    /// When stopping while still spinning, the coroutine restarts so the gear decelerates to rest;
    /// if already at rest, visuals are reset at once.
    /// </summary>
    private void ShowDraining(bool active)
    {
        gearSpinActive = active;

        if (active || Mathf.Abs(currentSpinDegreesPerSecond) > 0.01f)
            CoroutineTools.Restart(this, ref gearSpinCoroutine, SpinGear());
        else
            SpinVisuals(0f);
    }

    private IEnumerator SpinGear()
    {
        // Runs every frame until the gear is inactive and its speed is within 0.01 of zero. For
        // example, at 60 fps deceleration removes about 43 deg/s per frame.
        while (gearSpinActive || Mathf.Abs(currentSpinDegreesPerSecond) > 0.01f)
        {
            float dt = Time.deltaTime;
            float targetSpeed = gearSpinActive ? maximumSpinDegreesPerSecond : 0f;
            float acceleration = gearSpinActive
                ? spinAccelerationDegreesPerSecond
                : spinDecelerationDegreesPerSecond;

            currentSpinDegreesPerSecond
                = Mathf.MoveTowards(currentSpinDegreesPerSecond, targetSpeed, acceleration * dt);

            Vector3 localEulerAngles = gearSpinTransform.localEulerAngles;
            // Repeat wraps the angle into [0, 360) so it never grows without bound.
            localEulerAngles.y = Mathf.Repeat(localEulerAngles.y + currentSpinDegreesPerSecond * dt, 360f);
            gearSpinTransform.localEulerAngles = localEulerAngles;

            float visualAmount = Mathf.Approximately(maximumSpinDegreesPerSecond, 0f)
                ? 0f
                : Mathf.Clamp01(spinVisualCurve.Evaluate(
                    Mathf.Abs(currentSpinDegreesPerSecond)
                    / Mathf.Abs(maximumSpinDegreesPerSecond)));

            SpinVisuals(visualAmount);
            yield return null;
        }

        // Snaps the leftover sub-threshold speed to zero and leaves the visuals idle.
        currentSpinDegreesPerSecond = 0f;
        SpinVisuals(0f);
        gearSpinCoroutine = null;
    }

    /// <summary>
    /// Linearly blends each effect between its minimum and maximum. For example, 0.5 with defaults
    /// gives a particle rate of 35, glow 2.5, rust 0.55 and pitch 1.425.
    /// </summary>
    private void SpinVisuals(float visualAmount)
    {
        float particleRate = Mathf.Lerp(minimumParticleRate, maximumParticleRate, visualAmount);

        for (int i = 0; i < spinParticles.Length; i++)
        {
            SetEmissionRateAndPlayback(
                spinParticles[i],
                particleRate,
                ParticleSystemStopBehavior.StopEmitting);
        }

        float glowStrength = Mathf.Lerp(idleGlowStrength, maximumGlowStrength, visualAmount);
        float rustAmount = Mathf.Lerp(minimumRustAmount, maximumRustAmount, visualAmount);

        for (int i = 0; i < spinMaterialRenderers.Length; i++)
            TemporalMaterialUtils.SetTemporalState(spinMaterialRenderers[i], gearPropertyBlock, glowStrength, rustAmount);

        float audioVolume = Mathf.Lerp(minimumAudioVolume, maximumAudioVolume, visualAmount);

        gearAudioSource.volume = audioVolume;
        gearAudioSource.pitch = Mathf.Lerp(minimumAudioPitch, maximumAudioPitch, visualAmount);
        gearDistortionFilter.distortionLevel = Mathf.Lerp(minimumDistortionLevel, maximumDistortionLevel, visualAmount);
        gearHighPassFilter.cutoffFrequency = Mathf.Lerp(minimumHighPassFrequency, maximumHighPassFrequency, visualAmount);

        // Playback follows volume. With the default minimum volume of 0, an idle gear is silent
        // and its audio is stopped.
        if (audioVolume > 0.001f)
        {
            if (!gearAudioSource.isPlaying)
                gearAudioSource.Play();
        }
        else if (gearAudioSource.isPlaying)
            gearAudioSource.Stop(false);
    }

    /// <summary>
    /// Writes the emission rate before starting or stopping playback, so a system resumes at the
    /// new rate.
    /// </summary>
    private static void SetEmissionRateAndPlayback(
        ParticleSystem particleSystem,
        float rate,
        ParticleSystemStopBehavior stopBehavior)
    {
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = rate;

        if (rate > 0.001f)
        {
            if (!particleSystem.isPlaying)
                particleSystem.Play(true);
        }
        else if (particleSystem.isPlaying)
            particleSystem.Stop(true, stopBehavior);
    }

    private void UpdateTooltip()
    {
        // A broken gear overrides both the draining and the idle text.
        string tooltip = gearBroken
            ? "Broken"
            : draining
                ? drainingTooltipText + " : [LMB]"
                : idleTooltipText + " : [LMB]";

        // Overwrites the first tip, creating the array if it is missing or empty.
        if (itemProperties.toolTips == null || itemProperties.toolTips.Length == 0)
            itemProperties.toolTips = new[] { tooltip };
        else
            itemProperties.toolTips[0] = tooltip;
    }

    /// <summary>
    /// Ownership is not required, so the holder's client can request the drain without owning the
    /// object.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    private void RequestDrainRpc(bool active)
    {
        SetServerDrain(active);
        ShowDrainingRpc(active);
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void ShowDrainingRpc(bool active)
    {
        // The holder's client already ran ShowDraining locally, so it skips the echo.
        if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            return;

        ShowDraining(active);
    }

    [Rpc(SendTo.ClientsAndHost)]
    private void BreakGearRpc(float breakVisualAmount)
    {
        // Any duplicate break call after the first does nothing.
        if (gearBroken)
            return;

        // Captures the holder and the gear's pose before the state reset and despawn below.
        PlayerControllerB brokenByPlayer = playerHeldBy;
        bool isLocalPlayer = playerHeldBy != null
            && playerHeldBy == GameNetworkManager.Instance.localPlayerController;

        gearSpinTransform.GetPositionAndRotation(out Vector3 ragdollPosition, out Quaternion ragdollRotation);

        Vector3 ragdollScale = gearSpinTransform.lossyScale;

        float breakGlowStrength = Mathf.Lerp(idleGlowStrength, maximumGlowStrength, breakVisualAmount);
        float breakRustAmount = Mathf.Lerp(minimumRustAmount, maximumRustAmount, breakVisualAmount);

        // Clears every drain and spin flag and marks the item used up, so it cannot be
        // reactivated.
        gearBroken = true;
        draining = false;
        serverDraining = false;
        gearSpinActive = false;
        currentSpinDegreesPerSecond = 0f;
        fullSpinServerSeconds = 0f;
        itemUsedUp = true;

        if (brokenByPlayer != null
            && brokenByPlayer.playerBodyAnimator != null
            && !string.IsNullOrWhiteSpace(itemProperties.useAnim)
            && brokenByPlayer.playerBodyAnimator.GetBool(itemProperties.useAnim))
        {
            brokenByPlayer.playerBodyAnimator.SetBool(itemProperties.useAnim, false);
        }

        playerAnimatorTools.Restore();

        // Stops the spin and returns effects to idle before the ragdoll replaces the visible gear.
        CoroutineTools.Stop(this, ref gearSpinCoroutine);
        SpinVisuals(0f);
        gearAudioSource.Stop(false);
        gearAudioSource.pitch = 1f;
        
        // Each client that receives this call spawns a ragdoll at the gear's world pose and lossy
        // scale.
        TemporalGearRagdoll ragdoll = PrefabSpawns.Component(
            gearRagdollPrefab,
            ragdollPosition,
            ragdollRotation);

        ragdoll.transform.localScale = ragdollScale;
        ragdoll.BreakOpen(ragdollPosition, breakGlowStrength, breakRustAmount);
        
        // Only the holder's own client despawns the held item and applies the damage.
        if (isLocalPlayer && brokenByPlayer != null)
        {
            brokenByPlayer.DespawnHeldObject();

            if (fullSpinHealthDamage > 0)
            {
                brokenByPlayer.DamagePlayer(fullSpinHealthDamage);

                if (Plugin.hasCoroner)
                    CoronerCompat.SetTemporalGearDeathIfKilled(brokenByPlayer);
            }

            // Blanks every HUD control tip line, since the held item is gone.
            for (int i = 0; i < HUDManager.Instance.controlTipLines.Length; i++)
                HUDManager.Instance.controlTipLines[i].text = string.Empty;
        }

        // Leaves the tooltip reading "Broken".
        UpdateTooltip();
    }
}
