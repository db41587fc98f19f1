/*
 * Holds per-storm visual runtime state as plain fields with no behaviour of its own: the
 * post-processing volume and its settings, the airborne rust visual effect and its anchor, flags
 * for level fog and particle playback, volume weights, particle rate, speed and size, warning and
 * roar envelope values, the next ground sample time, and the coroutine and camera binding in use.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.VFX;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TemporalStormWeather.TemporalStormManagers.Runtime
{
    internal class VisualState
    {
        internal PositionConstraint positionConstraint;
        internal Volume temporalStormVolume;
        internal TemporalStorm.VisualVolumeSettings volume = new TemporalStorm.VisualVolumeSettings();
        internal bool disableLevelFog;
        internal Transform airborneRustParticlesAnchor;
        internal VisualEffect airborneRustParticlesVisualEffect;
        internal bool levelFogWasDisabled;
        internal animatedSun vanillaSun;
        internal Coroutine visualTransitionCoroutine;
        internal float instabilityLevel;
        internal float volumeWeight;
        internal float particleRate;
        internal float particleSpeed;
        internal float particleSize;
        internal float warningAirborneRustEnvelope;
        internal float warningAirborneRustStrength;
        internal float roarAirborneRustEnvelope;
        internal float desiredVolumeWeight;
        internal bool airborneRustParticlesPlaying;
        internal bool airborneRustParticlesLoadAttempted;
        internal bool airborneRustParticlesGrounded;
        internal float nextAirborneRustGroundSampleTime;
        internal UnityAction cameraBinding;
        internal MonoBehaviour cameraOwner;
    }
}
