/*
 * Drives the temporal storm's local presentation and keeps its per-storm state in static fields.
 * It covers sky gears, a post-process volume, airborne rust particles, rust decals, entity glitch
 * state and camera shake. Each effect follows the same order: an Initialise call stores scene
 * references and settings, a Start call binds to the live camera and round, instability setters
 * push values into materials, volumes and VFX, and a Stop call unbinds and resets. Camera shake is
 * kept as five named sources; every setter or clear recomputes one combined offset and applies it
 * to the player camera's local position.
 */
using HatLib.Tools;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.VFX;
using Utility = TemporalStormWeather.Utils.Utility;

namespace TemporalStormWeather.TemporalStormManagers.Helpers
{
    /// <summary>
    /// Static holder for every storm screen effect, so only one set of these effects exists at a
    /// time and callers must keep the Initialise, Start and Stop calls in order.
    /// </summary>
    internal static class ScreenEffectsHelpers
    {
        /// <summary>
        /// Seconds between ground raycasts for the airborne rust anchor;
        /// UpdateAirborneRustParticles skips the frames in between.
        /// </summary>
        private const float AirborneRustGroundSampleInterval = 0.2f;
        /// <summary>
        /// The inner and outer radii bound the ring around the player where rust particles are
        /// placed, so they never spawn closer than 4 or farther than 16 units on the horizontal
        /// plane.
        /// </summary>
        private const float AirborneRustInnerRadius = 4f;
        private const float AirborneRustOuterRadius = 16f;
        /// <summary>
        /// Warning spawn rates scale from the minimum to the maximum with warning intensity; the
        /// maximum is also the full roar rate.
        /// </summary>
        private const float AirborneRustMinimumWarningRate = 14f;
        private const float AirborneRustMaximumWarningRate = 28f;
        private const float AirborneRustMinimumRiseSpeed = 0.42f;
        private const float AirborneRustMaximumRiseSpeed = 0.52f;
        /// <summary>
        /// Rise speed and size are both blended between their bounds by the stronger of the warning
        /// and roar envelopes.
        /// </summary>
        private const float AirborneRustMinimumSize = 0.38f;
        private const float AirborneRustMaximumSize = 0.48f;
        /// <summary>
        /// Warning strength at or below this value maps to zero intensity in
        /// ApplyAirborneRustSources.
        /// </summary>
        private const float AirborneRustFirstWarningStrength = 0.29999998f;
        /// <summary>
        /// Multiplier applied to the whole camera offset while the viewed player sits in a vehicle.
        /// </summary>
        private const float SeatedScreenShakeMultiplier = 0.5f;

        /// <summary>
        /// One slot per shake source; each Clear call resets its slot to default, which zeroes its
        /// offset, magnitude and warp.
        /// </summary>
        private static ScreenEffect warningEffect;
        private static ScreenEffect roarEffect;
        private static ScreenEffect footstepEffect;
        private static ScreenEffect riftEffect;
        private static ScreenEffect shockwaveEffect;
        /// <summary>
        /// Transform that currently carries the shake offset, kept so the offset can be taken off
        /// again after a camera switch.
        /// </summary>
        private static Transform cameraShakeTransform;
        /// <summary>
        /// Offset last added to cameraShakeTransform.localPosition; it is subtracted before any new
        /// offset is applied so offsets never pile up.
        /// </summary>
        private static Vector3 appliedCameraShakeOffset;

        /// <summary>
        /// Per-source shake values: the offset actually applied, a magnitude used only to pick the
        /// winning source, and a screen warp amount.
        /// </summary>
        private struct ScreenEffect
        {
            internal Vector3 CameraOffset;
            internal float ShakeMagnitude;
            internal float WarpAmount;
        }

        internal static readonly Runtime.VisualState visualState = new();
        internal static readonly Runtime.RustDecalState rustDecalState = new();
        internal static readonly Runtime.SkyGearState skyGearState = new();
        internal static Runtime.EntityGlitchState EntityGlitchState { get; } = new();

        /// <summary>
        /// Fills the sky gear state from TemporalStorm settings and builds one gear per entry of
        /// SkyGearHiddenLocalY, reading the other per-gear arrays by the same index, so those
        /// arrays must be at least that long.
        /// </summary>
        internal static void InitialiseSkyGears(PositionConstraint positionConstraint, Transform[] transforms, Vector2 startingXRotationRange, Vector2 startingYRotationRange, Color fogColor)
        {
            skyGearState.positionConstraint = positionConstraint;
            skyGearState.transitionSeconds = TemporalStorm.SkyGearTransitionSeconds;
            skyGearState.randomStartingXRotationRange = startingXRotationRange;
            skyGearState.randomStartingYRotationRange = startingYRotationRange;
            skyGearState.gearMaterialSettings = new TemporalStorm.GearMaterialSettings
            {
                Alpha = TemporalStorm.SkyGearAlpha,
                HiddenFogWeight = TemporalStorm.SkyGearHiddenFogWeight,
                RaisedFogWeight = TemporalStorm.SkyGearRaisedFogWeight,
                FogColor = fogColor,
                ShadowBrightness = TemporalStorm.SkyGearShadowBrightness,
                EmissionIntensity = TemporalStorm.SkyGearEmissionIntensity
            };

            // The list is sized from the hidden heights array, making its length the gear count.
            skyGearState.gears = new List<Runtime.SkyGearState.TemporalStormGear>(TemporalStorm.SkyGearHiddenLocalY.Length);
            for (int i = 0; i < TemporalStorm.SkyGearHiddenLocalY.Length; i++)
            {
                skyGearState.gears.Add(new Runtime.SkyGearState.TemporalStormGear(
                    TemporalStorm.SkyGearHiddenLocalY[i],
                    TemporalStorm.SkyGearRaisedLocalY[i],
                    TemporalStorm.SkyGearRiseInstability[i],
                    TemporalStorm.SkyGearRotationSeconds[i],
                    TemporalStorm.SkyGearReverseRotation[i],
                    TemporalStorm.SkyGearKeepStartingRotation[i]));
            }

            // Transforms are paired by index up to the shorter of the two lengths, so extra
            // transforms are ignored and extra gears keep no transform.
            for (int i = 0; i < skyGearState.gears.Count && i < transforms.Length; i++)
            {
                skyGearState.gears[i].gearTransform = transforms[i];
            }

            // The property block must exist before UpdateGearMaterialProperties runs at the end.
            skyGearState.gearMaterialPropertyBlock = new MaterialPropertyBlock();
            for (int i = 0; i < skyGearState.gears.Count; i++)
            {
                skyGearState.gears[i].ReadStartingRotation();
            }

            skyGearState.UpdateGearMaterialProperties();
        }

        /// <summary>
        /// Registers this state in the shared active list, then shows each gear according to the
        /// shared temporary sky flag, binds the constraint and drops every gear to its
        /// zero-instability height before the first frame.
        /// </summary>
        internal static void StartSkyGears()
        {
            Runtime.SkyGearState.activeSkyGearStates.Add(skyGearState);
            for (int i = 0; i < skyGearState.gears.Count; i++)
            {
                skyGearState.gears[i].SetGearVisible(Runtime.SkyGearState.temporarySkyIsVisible);
            }

            skyGearState.BindPositionConstraint();
            for (int i = 0; i < skyGearState.gears.Count; i++)
            {
                skyGearState.gears[i].SnapRaisedAmountFromInstability(0f);
            }

            // Lightning blockers are rebuilt with a null argument, and the material properties are
            // refreshed after the gear positions are reset.
            skyGearState.RebuildLightningBlockers(null);
            skyGearState.UpdateGearMaterialProperties();
        }

        /// <summary>
        /// Removes this state from the shared list and hides its gears and blockers; the shared
        /// temporary sky is hidden only once no other sky gear state is still active.
        /// </summary>
        internal static void StopSkyGears()
        {
            Runtime.SkyGearState.activeSkyGearStates.Remove(skyGearState);
            skyGearState.instabilityLevel = 0f;
            for (int i = 0; i < skyGearState.gears.Count; i++)
            {
                skyGearState.gears[i].SetGearVisible(false);
                skyGearState.gears[i].SetLightningBlockersVisible(false);
            }

            if (Runtime.SkyGearState.activeSkyGearStates.Count == 0)
            {
                Runtime.SkyGearState.SetTemporarySkyVisible(false);
            }
        }

        /// <summary>
        /// Copies scene references and volume settings into the shared visual state, then snaps the
        /// volume weight to the value for the current instability.
        /// </summary>
        internal static void InitialiseVisual(TemporalStorm owner, PositionConstraint positionConstraint, Volume volume, Transform airborneRustParticlesAnchor)
        {
            visualState.positionConstraint = positionConstraint;
            visualState.cameraOwner = owner;
            visualState.temporalStormVolume = volume;
            visualState.airborneRustParticlesAnchor = airborneRustParticlesAnchor;
            visualState.disableLevelFog = TemporalStorm.DisableLevelFog;
            visualState.volume = new TemporalStorm.VisualVolumeSettings
            {
                StartLevel = TemporalStorm.VisualVolumeStartLevel,
                FullLevel = TemporalStorm.VisualVolumeFullLevel,
                StartWeight = TemporalStorm.VisualVolumeStartWeight,
                FullWeight = TemporalStorm.VisualVolumeFullWeight,
                TransitionSeconds = TemporalStorm.VisualVolumeTransitionSeconds
            };

            Initialise(visualState);
        }

        /// <summary>
        /// Loads the airborne rust VFX once per start, binds the follow constraint to the current
        /// camera, hides the sun and level fog, and snaps the volume to its desired weight.
        /// </summary>
        internal static void StartVisuals(StartOfRound round)
        {
            // The load-attempted flag stops repeated loads when the asset is missing; StopVisuals
            // clears it so the next start tries again.
            if (visualState.airborneRustParticlesVisualEffect == null && !visualState.airborneRustParticlesLoadAttempted)
            {
                visualState.airborneRustParticlesLoadAttempted = true;
                VisualEffectAsset asset = Utils.TemporalStormAssets.AirborneRustParticles;
                if (asset != null)
                {
                    // An existing VisualEffect on the anchor is reused, and one is added only if
                    // none is present.
                    if (!visualState.airborneRustParticlesAnchor.TryGetComponent(out VisualEffect visualEffect))
                    {
                        visualEffect = visualState.airborneRustParticlesAnchor.gameObject.AddComponent<VisualEffect>();
                    }

                    visualEffect.visualEffectAsset = asset;
                    visualEffect.enabled = true;
                    // The effect starts stopped; ApplyAirborneRustSources plays it once a rust
                    // source gives a positive rate.
                    visualEffect.Stop();
                    visualState.airborneRustParticlesVisualEffect = visualEffect;
                }
            }

            visualState.vanillaSun = Object.FindFirstObjectByType<animatedSun>();
            SetVanillaSunVisible(visualState, false);
            BindToLocalCamera(visualState);
            // The lambda is stored so the same delegate can be removed from CameraSwitchEvent in
            // StopVisuals; a fresh lambda would not match the one added.
            visualState.cameraBinding = () => BindToLocalCamera(visualState);
            round.CameraSwitchEvent.AddListener(visualState.cameraBinding);
            SetDesiredVisuals(visualState);
            SetVisualsImmediately(visualState);
            SetLevelFogEnabled(visualState, false);
        }

        /// <summary>
        /// Undoes StartVisuals: unhooks the camera listener, restores the sun, stops any running
        /// fade, snaps the volume to the weight for zero instability, destroys the VFX component
        /// and resets every particle value and flag.
        /// </summary>
        internal static void StopVisuals(StartOfRound round)
        {
            if (round != null && visualState.cameraBinding != null)
            {
                round.CameraSwitchEvent.RemoveListener(visualState.cameraBinding);
            }

            visualState.cameraBinding = null;
            SetVanillaSunVisible(visualState, true);
            // The transition coroutine is stopped before the immediate snap so it cannot move the
            // weight again afterwards.
            CoroutineTools.Stop(visualState.cameraOwner, ref visualState.visualTransitionCoroutine);
            visualState.instabilityLevel = 0f;
            SetDesiredVisuals(visualState);
            SetVisualsImmediately(visualState);

            if (visualState.airborneRustParticlesVisualEffect != null)
            {
                visualState.airborneRustParticlesVisualEffect.Stop();
                Object.Destroy(visualState.airborneRustParticlesVisualEffect);
                visualState.airborneRustParticlesVisualEffect = null;
            }

            visualState.airborneRustParticlesPlaying = false;
            visualState.airborneRustParticlesLoadAttempted = false;
            visualState.airborneRustParticlesGrounded = false;
            visualState.particleRate = 0f;
            visualState.particleSpeed = 0f;
            visualState.particleSize = 0f;
            visualState.warningAirborneRustEnvelope = 0f;
            visualState.warningAirborneRustStrength = 0f;
            visualState.roarAirborneRustEnvelope = 0f;
            visualState.nextAirborneRustGroundSampleTime = 0f;
            SetLevelFogEnabled(visualState, true);
        }

        /// <summary>
        /// Stores the glitch materials and thresholds; the alpha clip threshold is read from the
        /// opaque material and falls back to 0 when the property is absent.
        /// </summary>
        internal static void InitialiseEntity(Material opaqueMaterial, Material transparentMaterial, MonoBehaviour owner)
        {
            EntityGlitchState.entityGlitchOpaqueMaterial = opaqueMaterial;
            EntityGlitchState.entityGlitchTransparentMaterial = transparentMaterial;
            EntityGlitchState.glitchStartInstability = TemporalStorm.EntityGlitchStartInstability;
            EntityGlitchState.fullGlitchInstability = TemporalStorm.EntityGlitchFullInstability;
            EntityGlitchState.maximumGlitchStrength = TemporalStorm.EntityGlitchMaximumStrength;
            EntityGlitchState.glitchFlicker = TemporalStorm.EntityGlitchFlicker;
            EntityGlitchState.glitchAlphaClipThreshold = opaqueMaterial.HasProperty(Runtime.EntityGlitchState.alphaClipThresholdPropertyId)
                ? opaqueMaterial.GetFloat(Runtime.EntityGlitchState.alphaClipThresholdPropertyId)
                : 0f;
            EntityGlitchState.coroutineOwner = owner;
        }

        /// <summary>
        /// The static active state is cleared before the tracked renderers are restored.
        /// </summary>
        internal static void ResetEntity()
        {
            Runtime.EntityGlitchState.activeState = null;
            EntityGlitchState.RestoreAllTrackedRenderers();
            EntityGlitchState.temporalInstabilityLevel = 0f;
        }

        /// <summary>
        /// Copies rust decal settings, then Initialise gives the projector its own material copy
        /// and leaves it hidden.
        /// </summary>
        internal static void InitialiseRustDecals(PositionConstraint positionConstraint)
        {
            rustDecalState.positionConstraint = positionConstraint;
            rustDecalState.activation = new TemporalStorm.RustDecalActivationSettings { StartInstability = TemporalStorm.RustDecalStartInstability, FullInstability = TemporalStorm.RustDecalFullInstability };
            rustDecalState.angleFade = new TemporalStorm.RustDecalAngleFadeSettings { StartAngle = TemporalStorm.RustDecalStartAngle, EndAngle = TemporalStorm.RustDecalEndAngle };
            rustDecalState.maxCoverage = TemporalStorm.RustDecalMaximumCoverage;
            rustDecalState.visibilityPropertyName = TemporalStorm.RustDecalVisibilityPropertyName;
            rustDecalState.maxCoveragePropertyName = TemporalStorm.RustDecalMaximumCoveragePropertyName;
            Initialise(rustDecalState);
        }

        /// <summary>
        /// Binds the decal constraint to the current camera now and again on every camera switch,
        /// using a stored delegate so StopRustDecals can remove it.
        /// </summary>
        internal static void StartRustDecals(StartOfRound round)
        {
            BindToCamera(rustDecalState);
            rustDecalState.cameraBinding = () => BindToCamera(rustDecalState);
            round.CameraSwitchEvent.AddListener(rustDecalState.cameraBinding);
        }

        /// <summary>
        /// Setting instability to 0 sets visibility to the progress value at zero instability,
        /// which also decides whether the projector stays enabled.
        /// </summary>
        internal static void StopRustDecals(StartOfRound round)
        {
            if (round != null && rustDecalState.cameraBinding != null)
            {
                round.CameraSwitchEvent.RemoveListener(rustDecalState.cameraBinding);
            }

            rustDecalState.cameraBinding = null;
            SetTemporalInstabilityLevel(rustDecalState, 0f);
        }

        /// <summary>
        /// Puts the volume straight at its desired weight with no fade and makes sure the particle
        /// effect is stopped.
        /// </summary>
        internal static void Initialise(Runtime.VisualState manager)
        {
            SetDesiredVisuals(manager);
            SetVisualsImmediately(manager);
            if (manager.airborneRustParticlesVisualEffect != null)
            {
                manager.airborneRustParticlesVisualEffect.Stop();
            }

            manager.airborneRustParticlesPlaying = false;
        }

        /// <summary>
        /// Clamps the new level, recomputes the target weight and starts a fade only when the
        /// weight differs; passing the same ref lets CoroutineTools manage the single stored
        /// coroutine.
        /// </summary>
        internal static void SetTemporalInstabilityLevel(Runtime.VisualState manager, float value)
        {
            manager.instabilityLevel = Utility.ClampInstability(value);
            SetDesiredVisuals(manager);
            if (!VisualsAtDesiredValues(manager))
            {
                CoroutineTools.Start(manager.cameraOwner, ref manager.visualTransitionCoroutine, SmoothVisualTransition(manager));
            }
        }

        /// <summary>
        /// Moves the weight toward the target by deltaTime divided by TransitionSeconds each frame,
        /// so a full 0 to 1 change takes TransitionSeconds; with 2 seconds at 60 fps each step is
        /// about 0.0083. The 0.01 floor keeps a zero or negative setting from dividing by zero.
        /// </summary>
        private static IEnumerator SmoothVisualTransition(Runtime.VisualState manager)
        {
            while (!VisualsAtDesiredValues(manager))
            {
                float step = Time.deltaTime / Mathf.Max(0.01f, manager.volume.TransitionSeconds);
                SetVolumeWeight(manager, Mathf.MoveTowards(manager.volumeWeight, manager.desiredVolumeWeight, step));

                yield return null;
            }

            // The final set lands exactly on the target, since Approximately can end the loop a
            // tiny distance short.
            SetVolumeWeight(manager, manager.desiredVolumeWeight);
            manager.visualTransitionCoroutine = null;
        }

        private static bool VisualsAtDesiredValues(Runtime.VisualState manager)
        {
            return Mathf.Approximately(manager.volumeWeight, manager.desiredVolumeWeight);
        }

        /// <summary>
        /// Below StartLevel the weight is 0, not StartWeight, so the volume jumps to StartWeight
        /// once StartLevel is reached. Above it the weight is a Lerp over the progress; with
        /// StartWeight 0.3, FullWeight 1 and a progress of 0.5 the target is 0.65.
        /// </summary>
        internal static void SetDesiredVisuals(Runtime.VisualState manager)
        {
            if (manager.instabilityLevel < manager.volume.StartLevel)
            {
                manager.desiredVolumeWeight = 0f;
                return;
            }

            float progress = Utility.InstabilityProgress(manager.instabilityLevel, manager.volume.StartLevel, manager.volume.FullLevel);
            manager.desiredVolumeWeight = Mathf.Lerp(manager.volume.StartWeight, manager.volume.FullWeight, progress);
        }

        internal static void SetVisualsImmediately(Runtime.VisualState manager)
        {
            SetVolumeWeight(manager, manager.desiredVolumeWeight);
        }

        /// <summary>
        /// The weight is clamped to 0..1 before it is stored and written to the volume.
        /// </summary>
        private static void SetVolumeWeight(Runtime.VisualState manager, float weight)
        {
            manager.volumeWeight = Mathf.Clamp01(weight);
            manager.temporalStormVolume.weight = manager.volumeWeight;
        }

        /// <summary>
        /// Envelope and strength are clamped to 0..1 and combined with the roar source in
        /// ApplyAirborneRustSources.
        /// </summary>
        internal static void SetWarningAirborneRust(float envelopeAmount, float warningStrength)
        {
            visualState.warningAirborneRustEnvelope = Mathf.Clamp01(envelopeAmount);
            visualState.warningAirborneRustStrength = Mathf.Clamp01(warningStrength);
            ApplyAirborneRustSources();
        }

        internal static void ClearWarningAirborneRust()
        {
            visualState.warningAirborneRustEnvelope = 0f;
            visualState.warningAirborneRustStrength = 0f;
            ApplyAirborneRustSources();
        }

        internal static void SetRoarAirborneRust(float envelopeAmount)
        {
            visualState.roarAirborneRustEnvelope = Mathf.Clamp01(envelopeAmount);
            ApplyAirborneRustSources();
        }

        internal static void ClearRoarAirborneRust()
        {
            visualState.roarAirborneRustEnvelope = 0f;
            ApplyAirborneRustSources();
        }

        /// <summary>
        /// Blends the warning and roar sources into one rate, speed and size. For example, strength
        /// 1 with envelope 0.5 gives intensity 1 and a warning rate of 28 × 0.5 = 14. With no roar
        /// the rate is 14, the combined envelope is 0.5, the speed is 0.47 and the size is 0.43.
        /// The larger of the two rates wins, and rates are not added.
        /// </summary>
        private static void ApplyAirborneRustSources()
        {
            float intensity = Mathf.InverseLerp(AirborneRustFirstWarningStrength, 1f, visualState.warningAirborneRustStrength);
            float warningRate = Mathf.Lerp(AirborneRustMinimumWarningRate, AirborneRustMaximumWarningRate, intensity) * visualState.warningAirborneRustEnvelope;
            float roarRate = AirborneRustMaximumWarningRate * visualState.roarAirborneRustEnvelope;
            float combinedEnvelope = Mathf.Max(intensity * visualState.warningAirborneRustEnvelope, visualState.roarAirborneRustEnvelope);
            visualState.particleRate = Mathf.Max(warningRate, roarRate);
            visualState.particleSpeed = Mathf.Lerp(AirborneRustMinimumRiseSpeed, AirborneRustMaximumRiseSpeed, combinedEnvelope);
            visualState.particleSize = Mathf.Lerp(AirborneRustMinimumSize, AirborneRustMaximumSize, combinedEnvelope);
            // Clearing the grounded flag when the rate reaches zero means the next activation
            // spawns nothing until a fresh ground raycast succeeds.
            if (visualState.particleRate <= 0f)
            {
                visualState.airborneRustParticlesGrounded = false;
            }

            if (visualState.airborneRustParticlesVisualEffect == null)
            {
                return;
            }

            // Spawn rate stays at zero until a ground sample has placed the anchor on a surface.
            visualState.airborneRustParticlesVisualEffect.SetFloat("SpawnRate", visualState.airborneRustParticlesGrounded ? visualState.particleRate : 0f);
            visualState.airborneRustParticlesVisualEffect.SetFloat("RiseSpeed", visualState.particleSpeed);
            visualState.airborneRustParticlesVisualEffect.SetFloat("ParticleSize", visualState.particleSize);
            visualState.airborneRustParticlesVisualEffect.SetFloat("Instability", visualState.particleRate > 0f ? 1f : 0f);
            // Reinit and Play run only on the change from not playing to a positive rate; later
            // calls only update the parameters.
            if (visualState.particleRate > 0f && !visualState.airborneRustParticlesPlaying)
            {
                visualState.airborneRustParticlesVisualEffect.Reinit();
                visualState.airborneRustParticlesVisualEffect.Play();
                visualState.airborneRustParticlesPlaying = true;
            }
        }

        /// <summary>
        /// Runs at most every AirborneRustGroundSampleInterval seconds while the rate is positive.
        /// It moves the particle anchor to a random ground point around the local player and gates
        /// spawning on whether that point was found.
        /// </summary>
        internal static void UpdateAirborneRustParticles()
        {
            if (visualState.airborneRustParticlesVisualEffect == null
                || visualState.particleRate <= 0f
                || Time.time < visualState.nextAirborneRustGroundSampleTime)
            {
                return;
            }

            visualState.nextAirborneRustGroundSampleTime = Time.time + AirborneRustGroundSampleInterval;
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            StartOfRound round = StartOfRound.Instance;
            if (networkManager == null || networkManager.localPlayerController == null || round == null)
            {
                return;
            }

            // A near-zero random vector is replaced with a fixed direction so Normalize has a
            // direction to keep.
            Vector2 radial = Random.insideUnitCircle;
            if (radial.sqrMagnitude <= 0.001f)
            {
                radial = Vector2.right;
            }

            radial.Normalize();
            // Taking the square root of a uniform value between 16 and 256 spreads points evenly
            // by area over the ring; a draw of 100 gives a radius of 10.
            float radius = Mathf.Sqrt(Random.Range(AirborneRustInnerRadius * AirborneRustInnerRadius, AirborneRustOuterRadius * AirborneRustOuterRadius));
            Vector3 playerPosition = networkManager.localPlayerController.transform.position;
            // The ray starts 12 units above the player and runs 32 units down, so it finds ground
            // up to 20 units below the player's position and ignores triggers.
            Vector3 rayOrigin = playerPosition + new Vector3(radial.x * radius, 12f, radial.y * radius);
            visualState.airborneRustParticlesGrounded = Physics.Raycast(
                rayOrigin,
                Vector3.down,
                out RaycastHit hit,
                32f,
                round.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);

            if (visualState.airborneRustParticlesGrounded)
            {
                // The anchor sits 0.05 units above the hit point. After a miss it stays where it
                // was, but spawning stops.
                visualState.airborneRustParticlesAnchor.position = hit.point + Vector3.up * 0.05f;
            }

            visualState.airborneRustParticlesVisualEffect.SetFloat(
                "SpawnRate",
                visualState.airborneRustParticlesGrounded ? visualState.particleRate : 0f);
        }

        /// <summary>
        /// Does nothing when no player camera is found, so the constraint keeps its previous source
        /// until the next camera switch.
        /// </summary>
        internal static void BindToLocalCamera(Runtime.VisualState manager)
        {
            Camera playerCamera = Utility.PlayerCamera();
            if (playerCamera == null)
            {
                return;
            }

            Utility.BindPositionConstraint(manager.positionConstraint, playerCamera.transform);
        }

        /// <summary>
        /// Only the sun texture and eclipse children are toggled, and each is skipped if it is not
        /// found by name.
        /// </summary>
        internal static void SetVanillaSunVisible(Runtime.VisualState manager, bool visible)
        {
            if (manager.vanillaSun == null)
            {
                return;
            }

            Transform sunTexture = manager.vanillaSun.transform.Find("SunTexture");
            Transform eclipse = manager.vanillaSun.transform.Find("EclipseObject");
            if (sunTexture != null)
            {
                sunTexture.gameObject.SetActive(visible);
            }

            if (eclipse != null)
            {
                eclipse.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Enabling returns early unless this manager itself disabled fog. Only Fog components in
        /// active volumes of the current level scene are changed, and only those not already in the
        /// requested state.
        /// </summary>
        internal static void SetLevelFogEnabled(Runtime.VisualState manager, bool enabled)
        {
            if (enabled && !manager.levelFogWasDisabled)
            {
                return;
            }

            if (RoundManager.Instance == null)
            {
                return;
            }

            string currentSceneName = RoundManager.Instance.currentLevel.sceneName;
            Volume[] volumes = Object.FindObjectsByType<Volume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < volumes.Length; i++)
            {
                Volume volume = volumes[i];
                if (volume == null || volume.profile == null || volume.gameObject.scene.name != currentSceneName)
                {
                    continue;
                }

                foreach (VolumeComponent volumeComponent in volume.profile.components)
                {
                    if (volumeComponent.active == enabled || volumeComponent is not Fog)
                    {
                        continue;
                    }

                    volumeComponent.active = enabled;
                    // The flag changes only when a component was actually switched, so if no fog
                    // was found, a later enable call does nothing.
                    manager.levelFogWasDisabled = !enabled;
                }
            }
        }

        /// <summary>
        /// The projector material is copied so changes affect only this instance and not the shared
        /// asset. The projector starts disabled with zero visibility and fade.
        /// </summary>
        internal static void Initialise(Runtime.RustDecalState manager)
        {
            manager.rustProjector = manager.positionConstraint.GetComponent<DecalProjector>();
            manager.visibilityPropertyId = Shader.PropertyToID(manager.visibilityPropertyName);
            manager.maxCoveragePropertyId = Shader.PropertyToID(manager.maxCoveragePropertyName);
            manager.runtimeMaterial = new Material(manager.rustProjector.material);
            manager.rustProjector.material = manager.runtimeMaterial;
            manager.rustProjector.startAngleFade = manager.angleFade.StartAngle;
            manager.rustProjector.endAngleFade = manager.angleFade.EndAngle;
            manager.runtimeMaterial.SetFloat(manager.maxCoveragePropertyId, manager.maxCoverage);
            manager.runtimeMaterial.SetFloat(manager.visibilityPropertyId, 0f);
            manager.rustProjector.fadeFactor = 0f;
            manager.rustProjector.enabled = false;
        }

        /// <summary>
        /// Destroys the material copy made in Initialise; it does nothing when Initialise never
        /// ran.
        /// </summary>
        internal static void Destroy(Runtime.RustDecalState manager)
        {
            if (manager.runtimeMaterial != null)
            {
                Object.Destroy(manager.runtimeMaterial);
            }
        }

        /// <summary>
        /// Visibility is the instability progress between the activation thresholds and drives both
        /// the shader property and the projector fade. The projector is turned off at or below
        /// 0.001 so an invisible decal is not drawn.
        /// </summary>
        internal static void SetTemporalInstabilityLevel(Runtime.RustDecalState manager, float value)
        {
            float instability = Utility.ClampInstability(value);
            manager.latestVisibility = Utility.InstabilityProgress(instability, manager.activation.StartInstability, manager.activation.FullInstability);
            manager.runtimeMaterial.SetFloat(manager.visibilityPropertyId, manager.latestVisibility);
            manager.runtimeMaterial.SetFloat(manager.maxCoveragePropertyId, manager.maxCoverage);
            manager.rustProjector.startAngleFade = manager.angleFade.StartAngle;
            manager.rustProjector.endAngleFade = manager.angleFade.EndAngle;
            manager.rustProjector.fadeFactor = manager.latestVisibility;
            manager.rustProjector.enabled = manager.latestVisibility > 0.001f;
        }

        internal static void BindToCamera(Runtime.RustDecalState manager)
        {
            Camera playerCamera = Utility.PlayerCamera();
            if (playerCamera == null)
            {
                return;
            }

            Utility.BindPositionConstraint(manager.positionConstraint, playerCamera.transform);
        }

        /// <summary>
        /// Strongest warp among the warning, roar, footstep and rift sources; the shockwave slot is
        /// not part of it.
        /// </summary>
        internal static float ScreenWarpAmount
        {
            get
            {
                return Mathf.Max(warningEffect.WarpAmount, Mathf.Max(roarEffect.WarpAmount, Mathf.Max(footstepEffect.WarpAmount, riftEffect.WarpAmount)));
            }
        }

        /// <summary>
        /// Each setter replaces its whole slot and reapplies the combined shake straight away, so
        /// callers set a new offset every frame they want motion.
        /// </summary>
        internal static void SetWarning(Vector3 cameraOffset, float shakeMagnitude, float warpAmount)
        {
            warningEffect.CameraOffset = cameraOffset;
            warningEffect.ShakeMagnitude = shakeMagnitude;
            warningEffect.WarpAmount = warpAmount;
            RefreshCameraShake();
        }

        internal static void SetRoar(Vector3 cameraOffset, float shakeMagnitude, float warpAmount)
        {
            roarEffect.CameraOffset = cameraOffset;
            roarEffect.ShakeMagnitude = shakeMagnitude;
            roarEffect.WarpAmount = warpAmount;
            RefreshCameraShake();
        }

        internal static void SetFootstep(Vector3 cameraOffset, float shakeMagnitude)
        {
            footstepEffect.CameraOffset = cameraOffset;
            footstepEffect.ShakeMagnitude = shakeMagnitude;
            RefreshCameraShake();
        }

        internal static void SetRift(Vector3 cameraOffset, float shakeMagnitude)
        {
            riftEffect.CameraOffset = cameraOffset;
            riftEffect.ShakeMagnitude = shakeMagnitude;
            RefreshCameraShake();
        }

        internal static void SetShockwave(Vector3 cameraOffset, float shakeMagnitude)
        {
            shockwaveEffect.CameraOffset = cameraOffset;
            shockwaveEffect.ShakeMagnitude = shakeMagnitude;
            RefreshCameraShake();
        }

        internal static void ClearWarning()
        {
            warningEffect = default;
            RefreshCameraShake();
        }

        internal static void ClearRoar()
        {
            roarEffect = default;
            RefreshCameraShake();
        }

        internal static void ClearFootstep()
        {
            footstepEffect = default;
            RefreshCameraShake();
        }

        internal static void ClearRift()
        {
            riftEffect = default;
            RefreshCameraShake();
        }

        internal static void ClearShockwave()
        {
            shockwaveEffect = default;
            RefreshCameraShake();
        }

        /// <summary>
        /// Applies one combined offset to the camera's local position. It first subtracts the
        /// offset it applied last time, so repeated calls replace the offset instead of adding to
        /// it. The previous transform is restored if the camera changed.
        /// </summary>
        private static void RefreshCameraShake()
        {
            Camera playerCamera = Utility.PlayerCamera();
            if (playerCamera == null)
            {
                // With no camera, any offset still on the last transform is removed and tracking
                // is cleared.
                RemoveCameraShake();
                return;
            }

            Transform playerCameraTransform = playerCamera.transform;
            if (cameraShakeTransform == null)
            {
                // With no tracked transform there is nothing to undo, so the stored offset is
                // treated as zero.
                appliedCameraShakeOffset = Vector3.zero;
            }
            else if (cameraShakeTransform != playerCameraTransform)
            {
                cameraShakeTransform.localPosition -= appliedCameraShakeOffset;
                appliedCameraShakeOffset = Vector3.zero;
            }

            cameraShakeTransform = playerCameraTransform;
            // Among warning, roar, footstep and rift the source with the larger magnitude wins,
            // with ties kept by the earlier one; its offset is used alone. The shockwave offset is
            // always added on top.
            ScreenEffect shakeSource = warningEffect;
            if (roarEffect.ShakeMagnitude > shakeSource.ShakeMagnitude)
            {
                shakeSource = roarEffect;
            }

            if (footstepEffect.ShakeMagnitude > shakeSource.ShakeMagnitude)
            {
                shakeSource = footstepEffect;
            }

            if (riftEffect.ShakeMagnitude > shakeSource.ShakeMagnitude)
            {
                shakeSource = riftEffect;
            }

            GameNetcodeStuff.PlayerControllerB playerController = GameNetworkManager.Instance.localPlayerController;
            // A dead player watching someone else uses that player's seated state, so the shake
            // matches the view being watched.
            if (playerController != null && playerController.isPlayerDead && playerController.spectatedPlayerScript != null)
            {
                playerController = playerController.spectatedPlayerScript;
            }

            bool playerSeatedInVehicle = playerController != null && playerController.inVehicleAnimation;
            // The ScandalLib check runs only when the base game does not already report the player
            // in a vehicle animation.
            if (!playerSeatedInVehicle && playerController != null && Plugin.hasScandalLib)
            {
                playerSeatedInVehicle = Compat.ScandalLibCompat.IsPlayerSeatedInVehicle(playerController);
            }

            // Example: local position (0, 1.6, 0) with a previous offset (0, 0.1, 0) gives a base
            // of (0, 1.5, 0); a new offset of (0, 0.2, 0) while seated becomes (0, 0.1, 0),
            // leaving the camera at (0, 1.6, 0).
            Vector3 nonShakeLocalPosition = playerCameraTransform.localPosition - appliedCameraShakeOffset;
            appliedCameraShakeOffset = (shakeSource.CameraOffset + shockwaveEffect.CameraOffset)
                * (playerSeatedInVehicle ? SeatedScreenShakeMultiplier : 1f);
            playerCameraTransform.localPosition = nonShakeLocalPosition + appliedCameraShakeOffset;
        }

        /// <summary>
        /// Takes the last applied offset off its transform and forgets the transform, so a later
        /// refresh starts from the camera's unshaken position.
        /// </summary>
        private static void RemoveCameraShake()
        {
            if (cameraShakeTransform != null)
            {
                cameraShakeTransform.localPosition -= appliedCameraShakeOffset;
            }

            cameraShakeTransform = null;
            appliedCameraShakeOffset = Vector3.zero;
        }
    }
}
