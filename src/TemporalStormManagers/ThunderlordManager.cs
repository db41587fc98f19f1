/*
 * Raises a giant figure out of hiding as the temporal instability level climbs, circles it around
 * an orbit root and lowers it again as the level falls. SetTemporalInstabilityLevel turns the
 * level into a raised-amount target. It switches the objects on and starts AnimateThunderlord,
 * which eases the current amount toward the target each frame and positions the figure through
 * ApplyThunderlordState. The coroutine hides everything and ends once both amounts are back near
 * zero. A static flag, shared by all managers in activeThunderlords, sets whether the meshes may
 * render at all. Each time the server level reaches 100, the manager triggers the roar animation
 * once.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HatLib.Tools;
using System.Collections;
using System.Collections.Generic;
using TemporalStormWeather.API;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.VFX;

namespace TemporalStormWeather.TemporalStormManagers
{
    internal class ThunderlordManager : MonoBehaviour, ITemporalInstability
    {
        /// <summary>
        /// Caches the last visibility applied, so SetThunderlordMeshVisible can skip walking the
        /// renderers when nothing changed.
        /// </summary>
        internal bool thunderlordMeshVisible = true;

        internal PositionConstraint positionConstraint;

        internal Transform thunderlordOrbitRoot;

        internal Transform thunderlordTransform;

        /// <summary>
        /// Scales the orbit speed. ApplyThunderlordState eases this toward
        /// targetOrbitSpeedMultiplier, which ThunderlordAnimationEvents sets to 0 or 1 during a
        /// roar.
        /// </summary>
        internal float orbitSpeedMultiplier = 1f;

        internal float targetOrbitSpeedMultiplier = 1f;

        internal float thunderlordRiseStartInstability;

        internal float thunderlordRiseEndInstability;

        internal float thunderlordTransitionSeconds;

        internal float thunderlordHiddenDistance;

        internal float thunderlordRaisedDistance;

        internal float thunderlordHiddenLocalY;

        internal float thunderlordRaisedLocalY;

        internal float thunderlordMinimumOrbitDegreesPerSecond;

        internal float thunderlordMaximumOrbitDegreesPerSecond;

        internal float thunderlordSmoothStopRange;

        internal float thunderlordSmoothStopTime;

        internal ThunderlordAnimationEvents thunderlordAnimationEvents;

        internal ThunderlordRoarShockwave thunderlordRoarShockwave;

        internal Transform thunderlordRoarAuraTransform;

        /// <summary>
        /// Static, so one call to SetThunderlordMeshesVisible controls every manager's meshes at
        /// once.
        /// </summary>
        private static bool thunderlordMeshesVisible;

        internal Coroutine thunderlordMotionCoroutine;

        internal Coroutine thunderlordRoarLightningCoroutine;

        internal float temporalInstabilityLevel;

        /// <summary>
        /// 0 means fully hidden and 1 fully raised; ApplyThunderlordState uses this value for both
        /// position and orbit speed.
        /// </summary>
        internal float currentThunderlordRaisedAmount;

        internal float targetThunderlordRaisedAmount;

        internal float thunderlordOrbitDegrees;

        /// <summary>
        /// Velocity state for SmoothDamp; it is reset to 0 whenever the linear phase runs or the
        /// value snaps to its target.
        /// </summary>
        internal float thunderlordRaisedVelocity;

        internal static readonly HashSet<ThunderlordManager> activeThunderlords = new();
        /// <summary>
        /// Roar latch: true while the server level is below 100. The first update at 100 or above
        /// clears it and triggers a roar, and later updates do nothing until the level drops below
        /// 100 again.
        /// </summary>
        internal bool roaringSet = true;

        /// <summary>
        /// Active while the figure is raised, or still moving toward a raised target.
        /// </summary>
        internal bool ThunderlordIsActive =>
            targetThunderlordRaisedAmount > 0.001f ||
            currentThunderlordRaisedAmount > 0.001f;

        /// <summary>
        /// The raised-amount target comes from where the clamped level sits between the rise start
        /// and rise end levels. When both amounts are near zero, the figure is hidden at once and
        /// no coroutine starts.
        /// </summary>
        public void SetTemporalInstabilityLevel(float value)
        {
            temporalInstabilityLevel = Utility.ClampInstability(value);

            targetThunderlordRaisedAmount = Utility.InstabilityProgress(temporalInstabilityLevel,
                thunderlordRiseStartInstability,
                thunderlordRiseEndInstability
            );

            if (
                targetThunderlordRaisedAmount >= 0.001f ||
                currentThunderlordRaisedAmount >= 0.001f
            )
            {
                SetThunderlordGameObjectActive(true);
                UpdateThunderlordMeshVisibility();

                // The null check keeps a second animation loop from starting while one is already
                // running.
                if (
                    thunderlordMotionCoroutine == null &&
                    ThunderlordIsActive
                )
                {
                    CoroutineTools.Start(
                        this,
                        ref thunderlordMotionCoroutine,
                        AnimateThunderlord()
                    );
                }
            }
            else
            {
                SetThunderlordMeshVisible(false);
                SetThunderlordGameObjectActive(false);
            }

            // Only the server level controls the roar; the raise above uses the level passed in.
            bool hasServerInstability = TemporalInstabilityAPI
                .GetServerInstabilityLevel(
                    out float instabilityLevel
                );

            if (!hasServerInstability)
            {
                return;
            }

            if (instabilityLevel < 100f)
            {
                roaringSet = true;
                return;
            }

            if (!roaringSet)
            {
                return;
            }

            roaringSet = false;
            thunderlordAnimationEvents.StartRoar();
        }

        /// <summary>
        /// Renderers tagged DoNotSet keep their own enabled state. Inactive children are included,
        /// so their renderers are set before they are switched back on.
        /// </summary>
        internal void SetThunderlordMeshVisible(bool visible)
        {
            if (thunderlordMeshVisible == visible)
            {
                return;
            }

            // The new state is stored even when there is no transform to apply it to.
            thunderlordMeshVisible = visible;

            if (thunderlordTransform == null)
            {
                return;
            }

            Renderer[] renderers =
                thunderlordTransform.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (
                    renderer == null ||
                    renderer.CompareTag("DoNotSet")
                )
                {
                    continue;
                }

                renderer.enabled = visible;
            }
        }

        /// <summary>
        /// The meshes show only when the shared flag allows it, the figure is active and the local
        /// player is not inside the factory. It does nothing when no round is running.
        /// </summary>
        internal void UpdateThunderlordMeshVisibility()
        {
            if (RoundManager.Instance != null)
            {
                bool showMeshes = thunderlordMeshesVisible
                    && ThunderlordIsActive
                    && !Utility.IsInsideFactory();

                SetThunderlordMeshVisible(showMeshes);
            }
        }

        /// <summary>
        /// Binds the position constraint to the current player camera; it returns early when there
        /// is no camera yet.
        /// </summary>
        internal void RefreshPositionConstraint()
        {
            Camera playerCamera = Utility.PlayerCamera();

            if (playerCamera == null)
            {
                return;
            }

            if (positionConstraint != null)
            {
                Utility.BindPositionConstraint(
                    positionConstraint,
                    playerCamera.transform
                );
            }
        }

        /// <summary>
        /// On deactivation it first stops and disables the roar aura, so no effect is left running.
        /// The orbit root is toggled only when it is neither this object nor one of its ancestors.
        /// Switching those off would disable this component and stop its coroutines.
        /// </summary>
        internal void SetThunderlordGameObjectActive(bool active)
        {
            if (
                !active &&
                thunderlordAnimationEvents != null &&
                thunderlordAnimationEvents.roarAura != null
            )
            {
                thunderlordAnimationEvents.roarAura.Stop();
                thunderlordAnimationEvents.roarAura.enabled = false;
            }

            if (
                thunderlordOrbitRoot != null &&
                thunderlordOrbitRoot != transform &&
                !transform.IsChildOf(thunderlordOrbitRoot)
            )
            {
                thunderlordOrbitRoot.gameObject.SetActive(active);
            }

            if (
                thunderlordTransform != null &&
                thunderlordTransform != transform
            )
            {
                thunderlordTransform.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Stores the shared flag, then reapplies visibility on each registered manager; destroyed
        /// managers compare equal to null and are skipped.
        /// </summary>
        internal static void SetThunderlordMeshesVisible(bool visible)
        {
            thunderlordMeshesVisible = visible;

            foreach (ThunderlordManager manager in activeThunderlords)
            {
                if (manager == null)
                {
                    continue;
                }

                manager.UpdateThunderlordMeshVisibility();
            }
        }

        /// <summary>
        /// While the gap to the target is larger than thunderlordSmoothStopRange, the amount moves
        /// linearly at 1/thunderlordTransitionSeconds per second; at 10 seconds that is 0.1 per
        /// second. Inside the range, SmoothDamp eases it to a stop. The Max with 0.01 keeps a zero
        /// transition time from dividing by zero.
        /// </summary>
        internal IEnumerator AnimateThunderlord()
        {
            while (true)
            {
                float raisedAmountDifference = Mathf.Abs(
                    targetThunderlordRaisedAmount -
                    currentThunderlordRaisedAmount
                );

                if (
                    raisedAmountDifference >
                    thunderlordSmoothStopRange
                )
                {
                    currentThunderlordRaisedAmount =
                        Mathf.MoveTowards(
                            currentThunderlordRaisedAmount,
                            targetThunderlordRaisedAmount,
                            Time.deltaTime /
                            Mathf.Max(
                                0.01f,
                                thunderlordTransitionSeconds
                            )
                        );

                    thunderlordRaisedVelocity = 0f;
                }
                else
                {
                    currentThunderlordRaisedAmount =
                        Mathf.SmoothDamp(
                            currentThunderlordRaisedAmount,
                            targetThunderlordRaisedAmount,
                            ref thunderlordRaisedVelocity,
                            thunderlordSmoothStopTime,
                            Mathf.Infinity,
                            Time.deltaTime
                        );
                }

                // Snaps onto the target once within 0.0001, because SmoothDamp only approaches its
                // target and may never reach it exactly.
                if (
                    Mathf.Abs(
                        targetThunderlordRaisedAmount -
                        currentThunderlordRaisedAmount
                    ) <= 0.0001f
                )
                {
                    currentThunderlordRaisedAmount =
                        targetThunderlordRaisedAmount;

                    thunderlordRaisedVelocity = 0f;
                }

                ApplyThunderlordState(Time.deltaTime);
                UpdateThunderlordMeshVisibility();

                // Clears the handle on exit, so the next SetTemporalInstabilityLevel call can
                // start the loop again.
                if (!ThunderlordIsActive)
                {
                    SetThunderlordMeshVisible(false);
                    SetThunderlordGameObjectActive(false);
                    thunderlordMotionCoroutine = null;

                    yield break;
                }

                yield return null;
            }
        }

        internal void ApplyThunderlordState(
            float deltaTime
        )
        {
            if (
                thunderlordOrbitRoot == null ||
                thunderlordTransform == null
            )
            {
                return;
            }

            // Keeps the objects' active state in step with the raised amount on every frame.
            SetThunderlordGameObjectActive(
                ThunderlordIsActive
            );

            if (!ThunderlordIsActive)
            {
                Vector3 hiddenLocalPosition =
                    thunderlordTransform.localPosition;

                hiddenLocalPosition.x =
                    thunderlordHiddenDistance;

                hiddenLocalPosition.y =
                    thunderlordHiddenLocalY;

                hiddenLocalPosition.z = 0f;

                thunderlordTransform.localPosition =
                    hiddenLocalPosition;

                return;
            }

            // A lerp using deltaTime as t closes about that fraction of the gap each frame, an
            // exponential ease. At 60 frames per second, roughly 1.7 percent of the remaining gap
            // is closed per frame.
            orbitSpeedMultiplier = Mathf.Lerp(
                orbitSpeedMultiplier,
                targetOrbitSpeedMultiplier,
                deltaTime
            );

            // Raising the figure also speeds the orbit. With a minimum of 2, a maximum of 10, a
            // raised amount of 0.5 and a multiplier of 1, it turns at 6 degrees per second.
            float orbitDegreesPerSecond =
                Mathf.Lerp(
                    thunderlordMinimumOrbitDegreesPerSecond,
                    thunderlordMaximumOrbitDegreesPerSecond,
                    currentThunderlordRaisedAmount
                ) * orbitSpeedMultiplier;

            thunderlordOrbitDegrees +=
                orbitDegreesPerSecond *
                deltaTime;

            thunderlordOrbitRoot.localRotation = Quaternion.Euler(
                0f,
                thunderlordOrbitDegrees,
                0f
            );

            Vector3 actualLocalPosition =
                thunderlordTransform.localPosition;

            // Local X is the figure's distance from the orbit root along its arm and local Y its
            // height. Both move from the hidden value to the raised value as the amount goes from
            // 0 to 1, and Z is pinned to 0 so the figure stays on that arm.
            actualLocalPosition.x = Mathf.Lerp(
                thunderlordHiddenDistance,
                thunderlordRaisedDistance,
                currentThunderlordRaisedAmount
            );

            actualLocalPosition.y = Mathf.Lerp(
                thunderlordHiddenLocalY,
                thunderlordRaisedLocalY,
                currentThunderlordRaisedAmount
            );

            actualLocalPosition.z = 0f;

            thunderlordTransform.localPosition = actualLocalPosition;
        }
    }
}
