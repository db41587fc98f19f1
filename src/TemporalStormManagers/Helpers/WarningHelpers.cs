/*
 * Drives the storm's escalating warnings from one shared WarningState. Initialise fills the
 * per-tier settings from TemporalStorm constants and the given clips and sets warningReady;
 * SetConfiguredVolumes may then override volumes, and Reset returns to Quiet.
 * SetTemporalInstabilityLevel maps instability to a tier: a rise runs a coroutine that plays the
 * tier's clip, optional bell tolls and alternating bass pulses, shakes the camera and raises a
 * Volume weight along a fade-in, hold, fade-out envelope; a fall cancels it and fades the weight
 * to zero. Each coroutine field is stopped before it is restarted.
 */
using System.Collections;
using HatLib.Tools;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace TemporalStormWeather.TemporalStormManagers.Helpers;

internal static class WarningHelpers
{
    internal static readonly WarningState state = new();

    /// <summary>
    /// Must run first: it rebuilds every settings object from constants, so any volumes set earlier
    /// through SetConfiguredVolumes are overwritten.
    /// </summary>
    internal static void Initialise(TemporalStorm owner, TemporalStorm.WarningAudioSources sources, Volume warningVolume, AudioClip approachingWarningClip, AudioClip imminentWarningClip, AudioClip lowStabilityWarningClip, AudioClip waningBellClip, AudioClip warningBellClip, AudioClip warningBassClipA, AudioClip warningBassClipB)
    {
        state.coroutineOwner = owner;
        state.sources = sources;
        state.warningVolume = warningVolume;
        state.envelope = new TemporalStorm.EnvelopeSettings
        {
            DurationSeconds = TemporalStorm.WarningEnvelopeDurationSeconds,
            FadeSeconds = TemporalStorm.WarningEnvelopeFadeSeconds
        };
        state.approaching = new TemporalStorm.WarningEventSettings
        {
            EnterLevel = TemporalStorm.ApproachingWarningEnterLevel,
            WarningClip = approachingWarningClip,
            WarningVolume = TemporalStorm.ApproachingWarningVolume,
            WarningVolumeWeight = TemporalStorm.ApproachingWarningVolumeWeight,
            CameraShakeMagnitude = TemporalStorm.ApproachingWarningShakeMagnitude,
            PlayBellTolls = TemporalStorm.ApproachingWarningBellTolls,
            BellCount = TemporalStorm.ApproachingWarningBellCount,
            PlayBassPulses = TemporalStorm.ApproachingWarningBassPulses,
            BassPulseCount = TemporalStorm.ApproachingWarningBassCount
        };
        state.imminent = new TemporalStorm.WarningEventSettings
        {
            EnterLevel = TemporalStorm.ImminentWarningEnterLevel,
            WarningClip = imminentWarningClip,
            WarningVolume = TemporalStorm.ImminentWarningVolume,
            WarningVolumeWeight = TemporalStorm.ImminentWarningVolumeWeight,
            CameraShakeMagnitude = TemporalStorm.ImminentWarningShakeMagnitude,
            PlayBellTolls = TemporalStorm.ImminentWarningBellTolls,
            BellCount = TemporalStorm.ImminentWarningBellCount,
            PlayBassPulses = TemporalStorm.ImminentWarningBassPulses,
            BassPulseCount = TemporalStorm.ImminentWarningBassCount
        };
        state.lowStability = new TemporalStorm.WarningEventSettings
        {
            EnterLevel = TemporalStorm.LowStabilityWarningEnterLevel,
            WarningClip = lowStabilityWarningClip,
            WarningVolume = TemporalStorm.LowStabilityWarningVolume,
            WarningVolumeWeight = TemporalStorm.LowStabilityWarningVolumeWeight,
            CameraShakeMagnitude = TemporalStorm.LowStabilityWarningShakeMagnitude,
            PlayBellTolls = TemporalStorm.LowStabilityWarningBellTolls,
            BellCount = TemporalStorm.LowStabilityWarningBellCount,
            PlayBassPulses = TemporalStorm.LowStabilityWarningBassPulses,
            BassPulseCount = TemporalStorm.LowStabilityWarningBassCount
        };
        state.waning = new TemporalStorm.WaningEventSettings
        {
            WaningBellClip = waningBellClip,
            WaningBellVolume = TemporalStorm.WaningBellVolume
        };
        state.bells = new()
        {
            BellClip = warningBellClip,
            BellVolume = TemporalStorm.WarningBellVolume,
            StartDelaySeconds = TemporalStorm.WarningBellStartDelaySeconds,
            SpacingSeconds = TemporalStorm.WarningBellSpacingSeconds
        };
        state.bass = new()
        {
            BassClipA = warningBassClipA,
            BassClipB = warningBassClipB,
            BassVolume = TemporalStorm.WarningBassVolume,
            StartDelaySeconds = TemporalStorm.WarningBassStartDelaySeconds,
            SpacingSeconds = TemporalStorm.WarningBassSpacingSeconds
        };
        Initialise(state);
    }

    /// <summary>
    /// Only volumes change; enter levels, shake and timing keep their constants. Each new volume
    /// applies the next time its clip starts, because the play steps read them at that moment.
    /// </summary>
    internal static void SetConfiguredVolumes(float approaching, float imminent, float lowStability, float waning, float bell)
    {
        state.approaching.WarningVolume = approaching;
        state.imminent.WarningVolume = imminent;
        state.lowStability.WarningVolume = lowStability;
        state.waning.WaningBellVolume = waning;
        state.bells.BellVolume = bell;
    }

    internal static void Reset()
    {
        // Cuts the event and its audio, cancels any fade-out and snaps the weight to zero, so the
        // next event ramps up from nothing. warningReady is left unchanged.
        StopActiveWarning(state);
        CoroutineTools.Stop(state.coroutineOwner, ref state.fadeOutCoroutine);
        state.warningVolumeWeight = 0.0f;
        if (state.warningVolume != null) state.warningVolume.weight = 0.0f;
        state.currentTier = WarningState.WarningTier.Quiet;
    }

    internal static void Initialise(WarningState manager)
    {
        // The && chain stops at the first failure, leaving later sources unconfigured. While
        // warningReady is false, level changes are ignored and no routine starts.
        manager.warningReady =
            AudioHelpers.Configure2DAudioSource(manager.sources.WarningSource, false, 0f) &&
            AudioHelpers.Configure2DAudioSource(manager.sources.BellSource, false, 0f) &&
            AudioHelpers.Configure2DAudioSource(manager.sources.BassSourceA, false, 0f) &&
            AudioHelpers.Configure2DAudioSource(manager.sources.BassSourceB, false, 0f) &&
            manager.warningVolume != null;
        if (manager.warningVolume != null) manager.warningVolume.weight = 0.0f;
    }

    internal static AudioClip[] GetAudioClips(WarningState manager)
    {
        // Seven clips in a fixed order; unassigned clips come back as null entries.
        return
        [
            manager.approaching.WarningClip,
            manager.imminent.WarningClip,
            manager.lowStability.WarningClip,
            manager.waning.WaningBellClip,
            manager.bells.BellClip,
            manager.bass.BassClipA,
            manager.bass.BassClipB
        ];
    }

    internal static void SetTemporalInstabilityLevel(WarningState manager, float value)
    {
        if (!manager.warningReady) return;

        var instability = Utility.ClampInstability(value);
        // Tested from the highest tier down, so a value past several enter levels picks the
        // highest; with levels ordered approaching < imminent < lowStability, a value between
        // imminent and lowStability yields Imminent.
        var targetTier = instability >= manager.lowStability.EnterLevel ? WarningState.WarningTier.LowStability : instability >= manager.imminent.EnterLevel ? WarningState.WarningTier.Imminent : instability >= manager.approaching.EnterLevel ? WarningState.WarningTier.Approaching : WarningState.WarningTier.Quiet;
        // An unchanged tier does nothing, so calling this every frame never restarts the event.
        if (targetTier == manager.currentTier) return;

        var previousTier = manager.currentTier;
        manager.currentTier = targetTier;
        // Direction follows enum order. A jump from Quiet straight to LowStability plays only the
        // LowStability event, and that tier's number goes to the locust wake-up; lowering the tier
        // never wakes them.
        if (targetTier > previousTier)
        {
            var warningEventSettings = targetTier switch
            {
                WarningState.WarningTier.Imminent => manager.imminent,
                WarningState.WarningTier.LowStability => manager.lowStability,
                _ => manager.approaching,
            };
            StartWarningEvent(manager, warningEventSettings);
            Enemies.LocustEnemyBase.WakeForWarningLevel((int)targetTier);
        }
        else
        {
            // A drop cancels the event and its sounds and fades the weight down from its current
            // value; moving down between two warning tiers starts no new event.
            StopActiveWarning(manager);
            CoroutineTools.Stop(manager.coroutineOwner, ref manager.fadeOutCoroutine);
            CoroutineTools.Start(manager.coroutineOwner, ref manager.fadeOutCoroutine, FadeOutWarningVolumeRoutine(manager));

            // Dropping back to the quiet tier plays the waning bell.
            if (targetTier == WarningState.WarningTier.Quiet)
            {
                // The bell source is stopped and rewound so the waning clip plays whole from the
                // start at its own volume.
                AudioTools.Stop(manager.sources.BellSource);
                AudioTools.SwapClip(manager.sources.BellSource, manager.waning.WaningBellClip);
                manager.sources.BellSource.volume = manager.waning.WaningBellVolume;
                manager.sources.BellSource.time = 0.0f;
                manager.sources.BellSource.Play();
            }
        }
    }

    private static void StartWarningEvent(WarningState manager, TemporalStorm.WarningEventSettings settings)
    {
        // Stopping first clears the previous event's sounds and screen effects and any fade-out,
        // so the new event ramps from whatever weight was left.
        StopActiveWarning(manager);
        CoroutineTools.Stop(manager.coroutineOwner, ref manager.fadeOutCoroutine);
        CoroutineTools.Start(manager.coroutineOwner, ref manager.warningCoroutine, RunWarningEvent(manager, settings));
    }

    internal static void StopActiveWarning(WarningState manager)
    {
        // All four sources are cut here, whereas a natural end of RunWarningEvent lets its clips
        // finish.
        CoroutineTools.Stop(manager.coroutineOwner, ref manager.warningCoroutine);
        ScreenEffectsHelpers.ClearWarning();
        ScreenEffectsHelpers.ClearWarningAirborneRust();
        AudioTools.StopMany(sources:
        [
            manager.sources.WarningSource,
            manager.sources.BellSource,
            manager.sources.BassSourceA,
            manager.sources.BassSourceB
        ]);
    }

    private static IEnumerator RunWarningEvent(WarningState manager, TemporalStorm.WarningEventSettings settings)
    {
        AudioTools.Stop(manager.sources.WarningSource);
        AudioTools.SwapClip(manager.sources.WarningSource, settings.WarningClip);
        manager.sources.WarningSource.volume = settings.WarningVolume;
        manager.sources.WarningSource.time = 0.0f;
        manager.sources.WarningSource.Play();

        // Kept so the fade-in blends from the current weight rather than jumping, for example when
        // escalating mid-fade.
        var startWeight = manager.warningVolumeWeight;
        // Separate random Perlin rows give each event and each axis its own shake pattern.
        var seed = Random.value * 100.0f;
        var verticalSeed = Random.value * 100.0f;
        // Infinity disables a schedule, since elapsed time never reaches it.
        var nextBellSeconds = settings.PlayBellTolls && settings.BellCount > 0 ? manager.bells.StartDelaySeconds : float.PositiveInfinity;
        var nextBassSeconds = settings.PlayBassPulses && settings.BassPulseCount > 0 ? manager.bass.StartDelaySeconds : float.PositiveInfinity;
        var bellsPlayed = 0;
        var bassPulsesPlayed = 0;
        var usingFirstBassClip = false;

        var elapsedSeconds = 0.0f;
        // Elapsed time grows before use, so even the first frame has some envelope; the last frame
        // may overshoot DurationSeconds, where EnvelopeAmount clamps to zero.
        while (elapsedSeconds < manager.envelope.DurationSeconds)
        {
            elapsedSeconds += Time.deltaTime;

            var envelopeAmount = EnvelopeAmount(manager, elapsedSeconds);
            var animationTime = elapsedSeconds * 24.0f;
            // PerlinNoise gives roughly 0 to 1; ×2−1 centres it on zero so the offset swings both
            // ways, up to the tier magnitude times the envelope. Sampling at 24 × elapsed seconds
            // sets how fast it varies.
            var horizontalShake = (Mathf.PerlinNoise(seed, animationTime) * 2.0f - 1.0f) * settings.CameraShakeMagnitude * envelopeAmount;
            var verticalShake = (Mathf.PerlinNoise(verticalSeed, animationTime) * 2.0f - 1.0f) * settings.CameraShakeMagnitude * envelopeAmount;
            ScreenEffectsHelpers.SetWarning(new Vector3(horizontalShake, verticalShake), settings.CameraShakeMagnitude * envelopeAmount, settings.WarningVolumeWeight * envelopeAmount);
            // Rust strength is relative to the low-stability tier: that tier gives a ratio of 1,
            // and a tier with half its shake magnitude gives 0.5.
            ScreenEffectsHelpers.SetWarningAirborneRust(envelopeAmount, settings.CameraShakeMagnitude / TemporalStorm.LowStabilityWarningShakeMagnitude);
            // For the first FadeSeconds the weight blends from startWeight to the tier weight;
            // after that it is the tier weight times the envelope, which holds and then falls.
            PushWarningVolume(manager, elapsedSeconds < manager.envelope.FadeSeconds ? Mathf.Lerp(startWeight, settings.WarningVolumeWeight, envelopeAmount) : settings.WarningVolumeWeight * envelopeAmount);

            // At most one toll per frame. The nth toll is due at StartDelay + Spacing × (n−1), so
            // a 0.5 s delay and 1 s spacing give 0.5, 1.5 and 2.5 s. Tolls due after
            // DurationSeconds never play.
            if (settings.PlayBellTolls && bellsPlayed < settings.BellCount && elapsedSeconds >= nextBellSeconds)
            {
                manager.sources.BellSource.volume = manager.bells.BellVolume;
                AudioTools.PlayOneShot(manager.sources.BellSource, manager.bells.BellClip);
                bellsPlayed++;
                nextBellSeconds = manager.bells.StartDelaySeconds + manager.bells.SpacingSeconds * bellsPlayed;
            }

            if (settings.PlayBassPulses && bassPulsesPlayed < settings.BassPulseCount && elapsedSeconds >= nextBassSeconds)
            {
                // Toggled before use, so pulses go A, B, A… Only the chosen source is stopped,
                // which leaves the previous pulse sounding on the other one.
                usingFirstBassClip = !usingFirstBassClip;
                var source = usingFirstBassClip ? manager.sources.BassSourceA : manager.sources.BassSourceB;
                AudioTools.Stop(source);
                AudioTools.SwapClip(source, usingFirstBassClip ? manager.bass.BassClipA : manager.bass.BassClipB);
                source.volume = manager.bass.BassVolume;
                source.time = 0.0f;
                source.Play();
                bassPulsesPlayed++;
                nextBassSeconds = manager.bass.StartDelaySeconds + manager.bass.SpacingSeconds * bassPulsesPlayed;
            }

            yield return null;
        }

        // Cleared here because the coroutine is ending on its own. Only the visuals are cleared;
        // the clip and tolls play out while the weight fades.
        manager.warningCoroutine = null;
        ScreenEffectsHelpers.ClearWarning();
        ScreenEffectsHelpers.ClearWarningAirborneRust();
        CoroutineTools.Stop(manager.coroutineOwner, ref manager.fadeOutCoroutine);
        CoroutineTools.Start(manager.coroutineOwner, ref manager.fadeOutCoroutine, FadeOutWarningVolumeRoutine(manager));
    }

    private static IEnumerator FadeOutWarningVolumeRoutine(WarningState manager)
    {
        // Fades from the weight the event left. With FadeSeconds at zero the loop is skipped and
        // the weight drops straight to zero.
        var startWeight = manager.warningVolumeWeight;
        float elapsedSeconds = 0.0f;
        var duration = manager.envelope.FadeSeconds;
        while (elapsedSeconds < duration)
        {
            elapsedSeconds += Time.deltaTime;
            // The last frame may pass the duration; Mathf.Lerp clamps its factor, and the push
            // after the loop forces exactly zero.
            PushWarningVolume(manager, Mathf.Lerp(startWeight, 0.0f, elapsedSeconds / duration));
            yield return null;
        }

        PushWarningVolume(manager, 0.0f);
        manager.fadeOutCoroutine = null;
    }

    private static void PushWarningVolume(WarningState manager, float weight)
    {
        // Clamped to 0..1 and cached so the next ramp starts from the applied weight.
        // warningVolume is not null-checked here, because every caller sits behind warningReady.
        manager.warningVolumeWeight = Mathf.Clamp01(weight);
        manager.warningVolume.weight = manager.warningVolumeWeight;
    }

    private static float EnvelopeAmount(WarningState manager, float elapsedSeconds)
    {
        // Trapezoid envelope: with a 4 s duration and 1 s fade it gives 0.5 at 0.5 s, 1 at 2 s and
        // 0.5 at 3.5 s. If the duration is under twice the fade, the ramps meet below 1; at 1.5 s
        // and 1 s the peak is 0.75.
        var startAmount = Mathf.Clamp01(elapsedSeconds / manager.envelope.FadeSeconds);
        var endAmount = Mathf.Clamp01((manager.envelope.DurationSeconds - elapsedSeconds) / manager.envelope.FadeSeconds);
        return Mathf.Min(startAmount, endAmount);
    }
}
