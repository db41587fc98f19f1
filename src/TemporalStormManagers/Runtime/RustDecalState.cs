/*
 * Holds the runtime state for one rust decal as plain fields with no behaviour of its own: the
 * projector and its runtime material, shader property ids paired with their names, the activation
 * and angle-fade settings, the latest visibility value, a maximum coverage and a camera binding
 * callback.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Events;

namespace TemporalStormWeather.TemporalStormManagers.Runtime
{
    internal class RustDecalState
    {
        internal PositionConstraint positionConstraint;
        internal TemporalStorm.RustDecalActivationSettings activation = new TemporalStorm.RustDecalActivationSettings();
        internal TemporalStorm.RustDecalAngleFadeSettings angleFade = new TemporalStorm.RustDecalAngleFadeSettings();
        internal float maxCoverage;
        internal DecalProjector rustProjector;
        internal Material runtimeMaterial;
        internal int visibilityPropertyId;
        internal string visibilityPropertyName = string.Empty;
        internal int maxCoveragePropertyId;
        internal string maxCoveragePropertyName = string.Empty;
        internal float latestVisibility;
        internal UnityAction cameraBinding;
    }
}
