/*
 * Plain data holder for storm audio: four named loop settings plus an array of loops, the
 * instability thresholds and maximum volume, a roar multiplier, the loop now playing, the current
 * instability level, a ready flag, and the coroutine handle with its owning MonoBehaviour. It
 * contains no logic.
 */
using System;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

internal class AudioState
{
    internal TemporalStorm.AudioLoopSettings lowInstability =
        new();
    internal TemporalStorm.AudioLoopSettings
        mediumInstability = new();
    internal TemporalStorm.AudioLoopSettings
        highInstability = new();
    internal TemporalStorm.AudioLoopSettings
        extremeInstability = new();
    internal float roarVolumeMultiplier = 1f;
    /// <summary>
    /// Starts as an empty array rather than null, so code can read its length before any loops are
    /// assigned.
    /// </summary>
    internal TemporalStorm.AudioLoopSettings[]
        instabilityLoops =
            Array.Empty<TemporalStorm.AudioLoopSettings>();
    internal float volumeIncreaseStartInstability;
    internal float maximumVolumeInstability;
    internal float maximumAudioVolume;
    internal Coroutine crossfadeCoroutine;
    internal TemporalStorm.AudioLoopSettings currentLoop;
    internal float temporalInstabilityLevel;
    internal bool audioSourcesReady;
    internal MonoBehaviour coroutineOwner;
}
