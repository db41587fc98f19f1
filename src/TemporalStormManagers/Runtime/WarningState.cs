/*
 * Holds warning runtime state as plain fields: the audio sources and warning volume, the current
 * tier, settings for each tier and for waning, bell and bass settings, and the coroutines with the
 * MonoBehaviour that runs them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TemporalStormWeather.TemporalStormManagers.Runtime
{
    internal class WarningState
    {
        /// <summary>
        /// Tiers are numbered in order of rising severity, so their values can be compared to rank
        /// them.
        /// </summary>
        internal enum WarningTier
        {
            Quiet = 0,
            Approaching = 1,
            Imminent = 2,
            LowStability = 3
        }

        internal TemporalStorm.WarningAudioSources sources = new TemporalStorm.WarningAudioSources();
        internal Volume warningVolume;
        internal TemporalStorm.EnvelopeSettings envelope = new TemporalStorm.EnvelopeSettings();
        /// <summary>
        /// Default entry levels rise with tier at 20, 46 and 70, and volume weight, camera shake
        /// and bell count rise with them; only the imminent and low-stability tiers play bass
        /// pulses.
        /// </summary>
        internal TemporalStorm.WarningEventSettings approaching = new TemporalStorm.WarningEventSettings { EnterLevel = 20f, WarningVolume = 1f, WarningVolumeWeight = 0.35f, CameraShakeMagnitude = 0.03f, PlayBellTolls = true, BellCount = 1, PlayBassPulses = false, BassPulseCount = 0 };
        internal TemporalStorm.WarningEventSettings imminent = new TemporalStorm.WarningEventSettings { EnterLevel = 46f, WarningVolume = 1f, WarningVolumeWeight = 0.7f, CameraShakeMagnitude = 0.06f, PlayBellTolls = true, BellCount = 2, PlayBassPulses = true, BassPulseCount = 2 };
        internal TemporalStorm.WarningEventSettings lowStability = new TemporalStorm.WarningEventSettings { EnterLevel = 70f, WarningVolume = 1f, WarningVolumeWeight = 1f, CameraShakeMagnitude = 0.1f, PlayBellTolls = true, BellCount = 3, PlayBassPulses = true, BassPulseCount = 3 };
        internal TemporalStorm.WaningEventSettings waning = new TemporalStorm.WaningEventSettings();
        internal TemporalStorm.BellSettings bells = new TemporalStorm.BellSettings();
        internal TemporalStorm.BassSettings bass = new TemporalStorm.BassSettings();
        internal bool warningReady;
        internal WarningTier currentTier;
        internal float warningVolumeWeight;
        internal Coroutine warningCoroutine;
        internal Coroutine fadeOutCoroutine;
        internal MonoBehaviour coroutineOwner;
    }
}
