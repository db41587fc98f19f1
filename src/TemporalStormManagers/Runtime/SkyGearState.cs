/*
 * Animates sky gears that rise to a raised height or sink to a hidden height according to an
 * instability level, while spinning around their local Z axis. All instances share the static
 * registry activeSkyGearStates and the static temporarySkyIsVisible flag, and per-frame motion
 * runs only for registered instances while that flag is set. SetTemporalInstabilityLevel gives
 * each gear a target of fully raised or fully lowered, and UpdateGearMotion spins gears, eases
 * their height and refreshes material property blocks when any height changed. SetSkyGearSeed
 * picks starting X and Y angles from the map seed and rebuilds trigger-box lightning blockers at
 * each gear's raised position.
 */
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Animations;
using System.Collections.Generic;

namespace TemporalStormWeather.TemporalStormManagers.Runtime
{
    internal class SkyGearState
    {
        /// <summary>
        /// Only instances in this set are moved by UpdateGearMotion and reached by the static
        /// visibility and blocker-rebuild methods; this class never adds or removes entries itself.
        /// </summary>
        internal static readonly HashSet<SkyGearState> activeSkyGearStates = new HashSet<SkyGearState>();
        /// <summary>
        /// Shader property ids are resolved once and shared by every gear's property-block writes.
        /// </summary>
        private static readonly int gearAlphaPropertyId = Shader.PropertyToID("_GearAlpha");
        private static readonly int gearFogWeightPropertyId = Shader.PropertyToID("_GearFogWeight");
        private static readonly int gearFogColorPropertyId = Shader.PropertyToID("_GearFogColor");
        private static readonly int gearShadowBrightnessPropertyId = Shader.PropertyToID("_GearShadowBrightness");
        private static readonly int gearEmissionIntensityPropertyId = Shader.PropertyToID("_GearEmissionIntensity");

        /// <summary>
        /// One gear: its height is a 0 to 1 raised amount mapped onto hiddenLocalY..raisedLocalY,
        /// and its rotation is rebuilt from fixed starting X and Y angles plus an accumulating Z
        /// angle.
        /// </summary>
        internal class TemporalStormGear
        {
            internal Transform gearTransform;
            internal float hiddenLocalY;
            internal float raisedLocalY;
            /// <summary>
            /// Instability level at or above which the gear's target becomes fully raised.
            /// </summary>
            internal float riseInstability;
            /// <summary>
            /// Seconds for one full Z turn at speed multiplier 1; values below 0.01 are treated as
            /// 0.01.
            /// </summary>
            internal float fullZRotationSeconds;
            internal bool reverseFullZRotation;
            internal bool doNotRandomiseStartingXYRotation;
            private float startingXRotation;
            private float startingYRotation;
            private float currentZRotation;
            /// <summary>
            /// Current raise fraction, from 0 at hiddenLocalY to 1 at raisedLocalY.
            /// </summary>
            private float raisedAmount;
            /// <summary>
            /// Target raise fraction; it is only ever set to exactly 0 or 1.
            /// </summary>
            private float desiredRaisedAmount;
            /// <summary>
            /// Raise amount and elapsed time since the target last changed, so MoveGear eases from
            /// wherever the gear was, even mid-transition.
            /// </summary>
            private float raiseTransitionStartAmount;
            private float raiseTransitionElapsedSeconds;
            /// <summary>
            /// Pooled blocker objects indexed by trigger collider order; created lazily and reused
            /// across rebuilds.
            /// </summary>
            private List<GameObject> lightningBlockerObjects;

            public TemporalStormGear(float hiddenLocalY, float raisedLocalY, float riseInstability, float fullZRotationSeconds, bool reverseFullZRotation, bool doNotRandomiseStartingXYRotation)
            {
                this.hiddenLocalY = hiddenLocalY;
                this.raisedLocalY = raisedLocalY;
                this.riseInstability = riseInstability;
                this.fullZRotationSeconds = fullZRotationSeconds;
                this.reverseFullZRotation = reverseFullZRotation;
                this.doNotRandomiseStartingXYRotation = doNotRandomiseStartingXYRotation;
            }

            /// <summary>
            /// True while the gear is active and is partly raised, heading up, or still short of
            /// its target; gearTransform must be assigned before this is read.
            /// </summary>
            public bool NeedsAnimation => gearTransform.gameObject.activeSelf
                && (raisedAmount > 0.001f || desiredRaisedAmount > 0.001f || !Mathf.Approximately(raisedAmount, desiredRaisedAmount));

            /// <summary>Fully lowered and staying there, so hidden; it never animates.</summary>
            public bool IsLowered => raisedAmount <= 0.001f && desiredRaisedAmount <= 0f;

            public void ReadStartingRotation()
            {
                if (gearTransform == null)
                {
                    return;
                }

                // Captures the authored angles so SpinGear can rebuild the rotation; the authored
                // Z becomes the starting spin phase.
                Vector3 startingEuler = gearTransform.localEulerAngles;
                startingXRotation = startingEuler.x;
                startingYRotation = startingEuler.y;
                currentZRotation = startingEuler.z;
            }

            public void SetRaisedAmountFromInstability(float instabilityLevel)
            {
                // Thresholds to a hard target: with riseInstability 46, a level of 50 gives 1 and
                // a level of 30 gives 0.
                float newDesiredRaisedAmount = instabilityLevel >= riseInstability ? 1f : 0f;
                // An unchanged target returns early so repeated calls don't restart an in-progress
                // transition.
                if (Mathf.Approximately(desiredRaisedAmount, newDesiredRaisedAmount))
                {
                    return;
                }

                desiredRaisedAmount = newDesiredRaisedAmount;
                // Starting from the current amount lets a reversal mid-rise ease back down without
                // a jump.
                raiseTransitionStartAmount = raisedAmount;
                raiseTransitionElapsedSeconds = 0f;
                if (desiredRaisedAmount > 0f)
                {
                    // Shown at the start of a rise while the sky is visible, but hidden only once
                    // the fall finishes in MoveGear.
                    SetGearVisible(temporarySkyIsVisible);
                }
            }

            public void SnapRaisedAmountFromInstability(float instabilityLevel)
            {
                // Jumps straight to the target with no easing, setting visibility and height in
                // the same call; unlike SetRaisedAmountFromInstability it does not consult
                // temporarySkyIsVisible.
                desiredRaisedAmount = instabilityLevel >= riseInstability ? 1f : 0f;
                raisedAmount = desiredRaisedAmount;
                raiseTransitionStartAmount = raisedAmount;
                raiseTransitionElapsedSeconds = 0f;
                SetGearVisible(raisedAmount > 0.001f);
                SetGearHeight(raisedAmount);
            }

            /// <summary>
            /// Returns true when the height changed this call, which UpdateGearMotion uses to
            /// decide whether to refresh materials.
            /// </summary>
            public bool MoveGear(float deltaTime, float transitionSeconds)
            {
                // At rest: snap to the exact target and hide a gear that has finished lowering.
                if (Mathf.Approximately(raisedAmount, desiredRaisedAmount))
                {
                    raisedAmount = desiredRaisedAmount;
                    if (raisedAmount <= 0.001f)
                    {
                        SetGearVisible(false);
                    }
                    return false;
                }

                raiseTransitionElapsedSeconds += deltaTime;
                // SmoothStep clamps to 0..1; with transitionSeconds 2 and 1 second elapsed the
                // ratio 0.5 eases to 0.5, putting the gear halfway between start and target. The
                // 0.01 floor avoids dividing by zero.
                float t = Mathf.SmoothStep(0f, 1f, raiseTransitionElapsedSeconds / Mathf.Max(0.01f, transitionSeconds));
                raisedAmount = Mathf.Lerp(raiseTransitionStartAmount, desiredRaisedAmount, t);
                // Reaching the end snaps exactly to the target so the next call takes the at-rest
                // branch.
                if (t >= 1f)
                {
                    raisedAmount = desiredRaisedAmount;
                }
                SetGearHeight(raisedAmount);
                // Hides in the same call the fall completes instead of waiting for the next one.
                if (raisedAmount <= 0.001f && desiredRaisedAmount <= 0f)
                {
                    SetGearVisible(false);
                }
                return true;
            }

            /// <summary>
            /// Gears flagged doNotRandomiseStartingXYRotation keep the angles read by
            /// ReadStartingRotation; otherwise the new angles are applied immediately.
            /// </summary>
            public void RandomiseStartingRotation(float xRotation, float yRotation)
            {
                if (doNotRandomiseStartingXYRotation)
                {
                    return;
                }

                startingXRotation = xRotation;
                startingYRotation = yRotation;
                SpinGear();
            }

            public void RotateGear(float deltaTime, float speedMultiplier)
            {
                if (!NeedsAnimation)
                {
                    return;
                }

                // With fullZRotationSeconds 10, speed multiplier 1 and a 0.1 s frame, Z advances
                // 3.6 degrees; Mathf.Repeat wraps the angle into 0..360 so it never grows without
                // bound.
                float direction = reverseFullZRotation ? -1f : 1f;
                currentZRotation = Mathf.Repeat(currentZRotation + (direction * 360f * speedMultiplier * deltaTime / Mathf.Max(0.01f, fullZRotationSeconds)), 360f);
                SpinGear();
            }

            public void UpdateMaterialProperties(
                MaterialPropertyBlock propertyBlock,
                int alphaPropertyId,
                int fogWeightPropertyId,
                int fogColorPropertyId,
                int shadowBrightnessPropertyId,
                int emissionIntensityPropertyId,
                TemporalStorm.GearMaterialSettings settings)
            {
                // Includes inactive children so hidden renderers still get current values; with no
                // transform the loop runs zero times.
                Renderer[] renderers = gearTransform != null
                    ? gearTransform.GetComponentsInChildren<Renderer>(true)
                    : System.Array.Empty<Renderer>();
                // Fog weight tracks height: with HiddenFogWeight 1, RaisedFogWeight 0.2 and
                // raisedAmount 0.5 it is 0.6.
                float fogWeight = Mathf.Lerp(settings.HiddenFogWeight, settings.RaisedFogWeight, raisedAmount);

                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // The shared block is cleared, then loaded with this renderer's existing
                    // overrides, so other properties on the renderer survive and no values carry
                    // over from the previous renderer.
                    propertyBlock.Clear();
                    renderer.GetPropertyBlock(propertyBlock);
                    propertyBlock.SetFloat(alphaPropertyId, settings.Alpha);
                    propertyBlock.SetFloat(fogWeightPropertyId, fogWeight);
                    propertyBlock.SetColor(fogColorPropertyId, settings.FogColor);
                    propertyBlock.SetFloat(shadowBrightnessPropertyId, settings.ShadowBrightness);
                    propertyBlock.SetFloat(emissionIntensityPropertyId, settings.EmissionIntensity);
                    renderer.SetPropertyBlock(propertyBlock);
                }
            }

            public void RebuildLightningBlockers(List<BoxCollider> exclusionColliders)
            {
                if (gearTransform == null)
                {
                    SetLightningBlockersVisible(false);
                    return;
                }

                // Blockers mirror the gear's trigger BoxColliders, including those on inactive
                // children; with none, any pooled blockers are switched off.
                BoxCollider[] colliders = gearTransform.GetComponentsInChildren<BoxCollider>(true);
                if (colliders.Length == 0)
                {
                    SetLightningBlockersVisible(false);
                    return;
                }

                // Distance still to rise from the current height, so blockers land where the
                // colliders will be when fully raised: at local Y 4 with raisedLocalY 10 the
                // offset is 6. TransformVector turns it into a world offset including the parent's
                // rotation and scale.
                float riseDistance = raisedLocalY - gearTransform.localPosition.y;
                Vector3 movementDelta = gearTransform.parent != null
                    ? gearTransform.parent.TransformVector(new Vector3(0f, riseDistance, 0f))
                    : Vector3.up * riseDistance;

                int activeBlockerCount = 0;
                for (int i = 0; i < colliders.Length; i++)
                {
                    BoxCollider collider = colliders[i];
                    // Disabled or non-trigger colliders are skipped and do not consume a pool
                    // index.
                    if (!collider.enabled || !collider.isTrigger)
                    {
                        continue;
                    }

                    lightningBlockerObjects ??= new List<GameObject>();
                    // Grows the pool to cover this index; entries whose objects were destroyed
                    // compare equal to null and are recreated below.
                    while (lightningBlockerObjects.Count <= activeBlockerCount)
                    {
                        lightningBlockerObjects.Add(CreateLightningBlocker(activeBlockerCount, collider));
                    }

                    GameObject blockerObject = lightningBlockerObjects[activeBlockerCount];
                    if (blockerObject == null)
                    {
                        blockerObject = CreateLightningBlocker(activeBlockerCount, collider);
                        lightningBlockerObjects[activeBlockerCount] = blockerObject;
                    }
                    // Reused objects keep their collider; a fresh one from CreateLightningBlocker
                    // has none yet.
                    if (!blockerObject.TryGetComponent(out BoxCollider blockerCollider))
                    {
                        blockerCollider = blockerObject.AddComponent<BoxCollider>();
                    }

                    Transform blockerTransform = blockerObject.transform;
                    Transform sourceTransform = collider.transform;
                    blockerObject.name = $"{gearTransform.name}.{collider.gameObject.name}.RustLightningExclusion.{activeBlockerCount}";
                    blockerObject.layer = collider.gameObject.layer;

                    // Build at the raised world position, then parent it to the gear's parent.
                    blockerTransform.SetParent(null, false);
                    blockerTransform.SetPositionAndRotation(sourceTransform.position + movementDelta, sourceTransform.rotation);
                    // While unparented, localScale is world scale, so copying lossyScale
                    // reproduces the source's world size; the reparent that follows keeps that
                    // world pose.
                    blockerTransform.localScale = sourceTransform.lossyScale;
                    blockerTransform.SetParent(gearTransform.parent, true);

                    blockerCollider.center = collider.center;
                    blockerCollider.size = collider.size;
                    blockerCollider.isTrigger = true;
                    blockerCollider.enabled = true;
                    // Left inactive here; SetLightningBlockersVisible turns blockers on.
                    blockerObject.SetActive(false);

                    // The list may be null, in which case blockers are only repositioned.
                    exclusionColliders?.Add(blockerCollider);
                    activeBlockerCount++;
                }

                if (lightningBlockerObjects == null)
                {
                    return;
                }

                // Pooled blockers beyond this rebuild's count are switched off rather than
                // destroyed.
                for (int i = activeBlockerCount; i < lightningBlockerObjects.Count; i++)
                {
                    if (lightningBlockerObjects[i] != null)
                    {
                        lightningBlockerObjects[i].SetActive(false);
                    }
                }
            }

            public void SetLightningBlockersVisible(bool visible)
            {
                if (lightningBlockerObjects == null)
                {
                    return;
                }

                for (int i = 0; i < lightningBlockerObjects.Count; i++)
                {
                    if (lightningBlockerObjects[i] != null)
                    {
                        lightningBlockerObjects[i].SetActive(visible);
                    }
                }
            }

            /// <summary>
            /// Toggles the gear's own GameObject, which also drives NeedsAnimation through
            /// activeSelf.
            /// </summary>
            public void SetGearVisible(bool visible)
            {
                if (gearTransform == null)
                {
                    return;
                }

                gearTransform.gameObject.SetActive(visible);
            }

            private void SetGearHeight(float raisedAmount)
            {
                if (gearTransform == null)
                {
                    return;
                }

                Vector3 localPosition = gearTransform.localPosition;
                // Lerp clamps the amount, so the height stays between hiddenLocalY and
                // raisedLocalY.
                localPosition.y = Mathf.Lerp(hiddenLocalY, raisedLocalY, raisedAmount);
                gearTransform.localPosition = localPosition;
            }

            private GameObject CreateLightningBlocker(int index, BoxCollider sourceCollider)
            {
                // New blockers start inactive so they don't act as triggers until enabled.
                GameObject blockerObject = new GameObject($"{gearTransform.name}.{sourceCollider.gameObject.name}.RustLightningExclusion.{index}")
                {
                    hideFlags = HideFlags.None
                };
                blockerObject.SetActive(false);
                return blockerObject;
            }

            private void SpinGear()
            {
                if (gearTransform == null)
                {
                    return;
                }

                // Rebuilt from absolute angles each time rather than rotated incrementally, so no
                // drift accumulates.
                gearTransform.localRotation = Quaternion.Euler(startingXRotation, startingYRotation, currentZRotation);
            }
        }

        /// <summary>
        /// Shared across all instances; set by SetTemporarySkyVisible and read when a gear starts
        /// rising.
        /// </summary>
        internal static bool temporarySkyIsVisible;
        internal PositionConstraint positionConstraint;
        internal List<TemporalStormGear> gears = new List<TemporalStormGear>();
        internal TemporalStorm.GearMaterialSettings gearMaterialSettings = new TemporalStorm.GearMaterialSettings();
        internal float transitionSeconds;
        internal Vector2 randomStartingXRotationRange;
        internal Vector2 randomStartingYRotationRange;
        private int gearSeed;
        internal float instabilityLevel;
        /// <summary>
        /// Must be assigned before UpdateGearMaterialProperties runs; every gear reuses this one
        /// block.
        /// </summary>
        internal MaterialPropertyBlock gearMaterialPropertyBlock;

        internal void UpdateGearMotion()
        {
            // Motion pauses entirely while the sky is hidden or this instance isn't registered.
            if (!temporarySkyIsVisible || !activeSkyGearStates.Contains(this))
            {
                return;
            }

            float deltaTime = Time.deltaTime;
            bool anyGearNeedsAnimation = false;
            // Spins each gear that needs animation and records whether any does; with none, height
            // easing and material updates are skipped.
            for (int i = 0; i < gears.Count; i++)
            {
                anyGearNeedsAnimation |= gears[i].NeedsAnimation;
                gears[i].RotateGear(deltaTime, 1f);
            }

            if (!anyGearNeedsAnimation)
            {
                return;
            }

            bool movedAnyGear = false;
            // Eases every gear even when only some are moving; materials are refreshed only if at
            // least one height changed.
            for (int i = 0; i < gears.Count; i++)
            {
                movedAnyGear |= gears[i].MoveGear(deltaTime, transitionSeconds);
            }

            if (movedAnyGear)
            {
                UpdateGearMaterialProperties();
            }
        }

        public void SetTemporalInstabilityLevel(float value)
        {
            // The level is clamped by Utility.ClampInstability before being compared to each
            // gear's threshold.
            instabilityLevel = Utility.ClampInstability(value);
            for (int i = 0; i < gears.Count; i++)
            {
                gears[i].SetRaisedAmountFromInstability(instabilityLevel);
            }
        }

        public void SetSkyGearSeed()
        {
            // Derived from the map seed, so a given map seed always yields the same starting
            // angles.
            gearSeed = StartOfRound.Instance.randomMapSeed + 69;
            System.Random gearRandom = new System.Random(gearSeed);
            for (int i = 0; i < gears.Count; i++)
            {
                // Both angles are drawn before the call, so gears that skip randomisation still
                // consume two values and later gears get the same angles either way; each value is
                // a uniform point between the range's x and y.
                gears[i].RandomiseStartingRotation(
                    Mathf.Lerp(randomStartingXRotationRange.x, randomStartingXRotationRange.y, (float)gearRandom.NextDouble()),
                    Mathf.Lerp(randomStartingYRotationRange.x, randomStartingYRotationRange.y, (float)gearRandom.NextDouble()));
            }

            // Repositions blockers for the new angles without collecting their colliders.
            RebuildLightningBlockers(null);
        }

        internal static void SetTemporarySkyVisible(bool visible)
        {
            // A gear is shown only if the sky is visible and the gear isn't resting fully lowered.
            temporarySkyIsVisible = visible;
            foreach (SkyGearState skyGearState in activeSkyGearStates)
            {
                if (skyGearState == null)
                {
                    continue;
                }

                for (int i = 0; i < skyGearState.gears.Count; i++)
                {
                    skyGearState.gears[i].SetGearVisible(visible && !skyGearState.gears[i].IsLowered);
                }

                // Hiding the sky also switches off blockers; showing it does not turn them back
                // on.
                if (!visible)
                {
                    for (int i = 0; i < skyGearState.gears.Count; i++)
                    {
                        skyGearState.gears[i].SetLightningBlockersVisible(false);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds blockers for every registered instance, gathering all their colliders into the
        /// one list.
        /// </summary>
        internal static void RebuildActiveLightningBlockers(List<BoxCollider> exclusionColliders)
        {
            foreach (SkyGearState skyGearState in activeSkyGearStates)
            {
                skyGearState.RebuildLightningBlockers(exclusionColliders);
            }
        }

        internal void BindPositionConstraint()
        {
            // With no player camera or no constraint, nothing is bound.
            Camera playerCamera = Utility.PlayerCamera();
            if (playerCamera == null)
            {
                return;
            }

            if (positionConstraint != null)
            {
                Utility.BindPositionConstraint(positionConstraint, playerCamera.transform);
            }
        }

        internal void RebuildLightningBlockers(List<BoxCollider> exclusionColliders)
        {
            for (int i = 0; i < gears.Count; i++)
            {
                gears[i].RebuildLightningBlockers(exclusionColliders);
            }
        }

        internal void UpdateGearMaterialProperties()
        {
                for (int i = 0; i < gears.Count; i++)
                {
                    gears[i].UpdateMaterialProperties(
                        gearMaterialPropertyBlock,
                        gearAlphaPropertyId,
                        gearFogWeightPropertyId,
                        gearFogColorPropertyId,
                        gearShadowBrightnessPropertyId,
                        gearEmissionIntensityPropertyId,
                        gearMaterialSettings);
                }
        }
    }
}
