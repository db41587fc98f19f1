/*
 * Runs a placeable slot that holds one tuning cylinder, plays that cylinder's song on request and
 * scales a visual in time with the music. Placing a cylinder and starting the resonator both go
 * through a server request and then a confirmation to every peer. Each stage checks again that a
 * cylinder is seated, nothing is playing and instability is below the threshold. The confirmed
 * state lives in private fields that LateUpdate advances each frame. The seated cylinder is saved
 * twice, as a Dawn key through the save sync and as a flag in the cylinder's own item data, and
 * can be restored from either.
 */
using System.Collections;
using Dawn;
using Dawn.Internal;
using GameNetcodeStuff;
using HatLib.Tools;
using Newtonsoft.Json.Linq;
using TemporalStormWeather.API;
using TemporalStormWeather.Compat;
using TemporalStormWeather.Items;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace TemporalStormWeather.Unlockables
{
    public class ResonatorSurface : PlaceableObjectsSurface
    {
        #region LifecycleConstants

        /// <summary>
        /// Radius, in world units around cylinderPlacement, within which RestoreStoredCylinder
        /// looks for a loose cylinder whose Dawn key matches the saved one.
        /// </summary>
        private const float RestoreSearchRadius = 12f;
        /// <summary>
        /// Real-time seconds a confirmed placement waits for the cylinder's network object to
        /// resolve and be let go; after that LateUpdate drops pendingCylinder. It is also the wait
        /// limit passed to NetworkRefs.WhenReady.
        /// </summary>
        private const float PlaceTimeoutSeconds = 6f;

        #endregion LifecycleConstants

        #region AnimationConstants

        /// <summary>
        /// The animator bool is set while playing and cleared only after the speed ramp to zero
        /// completes, so the animation slows to a halt instead of snapping back.
        /// </summary>
        private const string AnimationBoolName = "isPlaying";
        private const float AnimationSpeedTransitionSeconds = 1f;

        #endregion AnimationConstants

        #region AudioReactionConstants

        /// <summary>
        /// The reactive factor multiplies the base scale and stays between 1 and 1.05, so the
        /// visual grows by at most 5%.
        /// </summary>
        private const float MinimumAudioReactiveScale = 1f;
        private const float MaximumAudioReactiveScale = 1.05f;
        /// <summary>
        /// Gain on the mean absolute sample: a mean of 0.1 or more already reaches the full 1.05
        /// scale, and a mean of 0.05 gives 1.025.
        /// </summary>
        private const float AudioReactiveStrength = 10f;
        /// <summary>
        /// Time constant of the exponential smoothing: about 63% of a jump in target scale is
        /// covered after 0.8 s, whatever the frame rate.
        /// </summary>
        private const float AudioReactiveSmoothingSeconds = 0.8f;

        #endregion AudioReactionConstants

        #region TemporalInstabilityConstants

        /// <summary>
        /// At or above this instability level the resonator refuses to start and stops a playing
        /// song. A level that cannot be read counts as below it.
        /// </summary>
        private const float TemporalInstabilityStopThreshold = 80f;
        /// <summary>
        /// Fade length handed to the cylinder's StopSong when instability shuts the song down.
        /// </summary>
        private const float TemporalInstabilityStopSeconds = 3f;

        #endregion TemporalInstabilityConstants

        /// <summary>
        /// Same key as the save sync binding, in string form, used as the flag name inside each
        /// cylinder's own extra item data.
        /// </summary>
        private static readonly string ItemExtraDataKey = Keys.ResonatorCylinderSaveData.ToString();

        #region Inspector

        [Header("Cylinder")]
        [SerializeField]
        private Transform cylinderPlacement;
        [SerializeField]
        private ScanNodeProperties scanNodeProperties;
        /// <summary>
        /// Disabled while the resonator plays and enabled again when a stop finishes.
        /// </summary>
        [SerializeField]
        private BoxCollider playingInteractCollider;

        [Header("Hover")]
        [SerializeField]
        private InteractTrigger resonatorStartInteractTrigger;
        /// <summary>
        /// Hover tips for the start trigger while it is not interactable;
        /// RefreshStartInteractTrigger picks one of them.
        /// </summary>
        private const string NoTuningCylinderHoverTip = "[No Tuning Cylinder inserted]";
        private const string ResonatorActiveHoverTip = "[Resonator already active]";
        private const string TemporalInstabilityShutdownHoverTip = "[Temporal Instability too high]";

        [Header("Animation")]
        [SerializeField]
        private Animator resonatorAnimator;

        [Header("Audio")]
        [SerializeField]
        private AudioSource resonatorAudioSource;
        [SerializeField]
        private AudioClip cylinderPlacedClip;
        [SerializeField]
        private AudioClip cylinderRemovedClip;
        [SerializeField]
        private AudioClip resonatorStartedClip;

        [Header("Audio Reaction")]
        [SerializeField]
        private Transform audioReactiveScaleTarget;

        #endregion Inspector

        #region Runtime

        /// <summary>
        /// Dawn key of the seated cylinder as a string. The save sync writes this value, and it is
        /// cleared when the slot resets.
        /// </summary>
        private string storedCylinderKey = string.Empty;
        private TuningCylinderItem storedCylinder;
        /// <summary>
        /// Cylinder resolved from a confirmed placement that may still be in the placing player's
        /// hand. LateUpdate attaches it once it is released, or forgets it at
        /// pendingCylinderTimeout.
        /// </summary>
        private TuningCylinderItem pendingCylinder;
        /// <summary>
        /// Cylinder whose loaded item data carried the seated flag; the next LateUpdate attaches it
        /// if the slot is still free.
        /// </summary>
        private TuningCylinderItem pendingSavedCylinder;
        private DawnSaveSync cylinderSync;
        /// <summary>
        /// Handle of the running instability shutdown. While it is non-null, the end of the stop
        /// ramp leaves playingInteractCollider alone because the coroutine enables it after the
        /// fade.
        /// </summary>
        private Coroutine temporalInstabilityStopCoroutine;
        /// <summary>
        /// Collider of the inherited placement trigger. It also serves as the occupied flag: it is
        /// disabled while a cylinder is seated.
        /// </summary>
        private BoxCollider placementCollider;
        private bool resonatorPlaying;
        private bool songStartPending;
        private bool animationSpeedChanging;
        private bool stopAnimationWhenFinished;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup, unlike songStartTime, which uses Time.time.
        /// </summary>
        private float pendingCylinderTimeout;
        private float songStartTime;
        private float animationStartSpeed;
        private float animationTargetSpeed;
        private float animationElapsedSeconds;
        private Vector3 audioReactiveBaseScale;
        private float audioReactiveCurrentScale;
        /// <summary>
        /// Reused buffer for GetOutputData, so the reaction reads 64 samples each frame without
        /// allocating.
        /// </summary>
        private readonly float[] audioSamples = new float[64];

        #endregion Runtime

        #region Unity

        /// <summary>
        /// Hooks into Dawn's per-item save events and binds the surface-level save entry: the
        /// writer returns storedCylinderKey and the restorer searches for that cylinder. OnDestroy
        /// removes the handlers again.
        /// </summary>
        private void Awake()
        {
            DawnItemSaveEvents.OnCollectExtraSaveData += CollectItemSaveData;
            DawnItemSaveEvents.OnLoadExtraSaveData += LoadItemSaveData;

            cylinderSync = DawnSaveSync.Bind(
                Keys.ResonatorCylinderSaveData,
                WriteStoredCylinderData,
                RestoreStoredCylinder,
                false);
        }

        private void Start()
        {
            // Reads the collider from the inherited trigger, so triggerScript has to be assigned
            // before Start runs.
            placementCollider = triggerScript.GetComponent<BoxCollider>();
            // The animator starts frozen; only a confirmed start ramps its speed up to 1.
            resonatorAnimator.speed = 0f;
            resonatorAnimator.SetBool(AnimationBoolName, false);
            // The base scale is captured once, and every reactive scale is a multiple of it.
            audioReactiveBaseScale = audioReactiveScaleTarget.localScale;
            audioReactiveCurrentScale = 1f;
            RefreshStartInteractTrigger();
        }

        /// <summary>
        /// Advances all per-frame state in a fixed order. Saved and pending cylinders are attached
        /// first, then the seated cylinder is detached or pinned again. Next come the delayed song
        /// start and the animator ramp, then the start trigger is refreshed. Last, the visual scale
        /// follows the song.
        /// </summary>
        private void LateUpdate()
        {
            if (pendingSavedCylinder != null)
            {
                TuningCylinderItem savedCylinder = pendingSavedCylinder;
                pendingSavedCylinder = null;

                // The saved cylinder is taken only if the slot is still empty and nobody holds it.
                // Otherwise the flag is dropped, because the field was already cleared above.
                if (!HasStoredCylinder()
                    && !savedCylinder.isHeld
                    && savedCylinder.playerHeldBy == null
                    && !savedCylinder.isHeldByEnemy)
                {
                    // Restored without sound: passing false skips the placed clip.
                    AttachCylinder(savedCylinder, false);
                    Log.Debug("Resonator cylinder restored from Dawn item data");
                }
            }

            if (pendingCylinder != null)
            {
                // Example: a placement confirmed at real time 100 s is dropped from pending at 106
                // s if the cylinder has not been released into the slot by then.
                if (Time.realtimeSinceStartup >= pendingCylinderTimeout)
                {
                    pendingCylinder = null;
                }
                else if (!pendingCylinder.isHeld
                         && pendingCylinder.playerHeldBy == null
                         && !pendingCylinder.isHeldByEnemy)
                {
                    TuningCylinderItem resolvedCylinder = pendingCylinder;
                    pendingCylinder = null;
                    AttachCylinder(resolvedCylinder);
                }
            }

            // A null stored reference while the placement collider is still disabled means the
            // slot lost its cylinder without DetachCylinder, which would have enabled the collider
            // again. This block returns the slot to its empty state.
            if (storedCylinder == null)
            {
                if (!placementCollider.enabled)
                {
                    storedCylinderKey = string.Empty;
                    StopTemporalInstabilityShutdown();
                    StopResonatorAnimation();
                    StopAudioReaction();
                    scanNodeProperties.subText = string.Empty;
                    RefreshStartInteractTrigger();
                    placementCollider.enabled = true;
                }
            }
            else
            {
                TuningCylinderItem cylinder = storedCylinder;
                // Any holder, player or enemy, counts as taking the cylinder out of the slot.
                if (cylinder.isHeld || cylinder.playerHeldBy != null || cylinder.isHeldByEnemy)
                {
                    DetachCylinder(cylinder);
                }
                else
                {
                    // Applied every frame so the cylinder stays pinned to cylinderPlacement while
                    // it is seated.
                    ApplyCylinderTransform(cylinder);
                }
            }

            // The song waits until the start clip has finished. The cylinder and the instability
            // level are checked again because either may have changed during the clip.
            if (songStartPending && Time.time >= songStartTime)
            {
                songStartPending = false;
                TuningCylinderItem cylinder = storedCylinder;
                if (resonatorPlaying && cylinder != null && HasStoredCylinder())
                {
                    if (TemporalInstabilityAPI.GetServerInstabilityLevel(out float instabilityLevel)
                        && instabilityLevel >= TemporalInstabilityStopThreshold)
                    {
                        // Instability reached the threshold during the start clip, so the
                        // resonator winds down without ever playing the song.
                        StopResonatorAnimation();
                    }
                    else
                    {
                        cylinder.PlaySong();
                        // The scan node shows the song name only while the song plays; every stop
                        // path clears it.
                        scanNodeProperties.subText = cylinder.SongDisplayName;
                    }
                }
            }

            if (animationSpeedChanging)
            {
                // Linear ramp over one second. Example: stopping from speed 1 gives speed 0.5
                // after 0.5 s and 0 at 1 s, when the bool is cleared.
                animationElapsedSeconds += Time.deltaTime;
                var normalized = Mathf.Clamp01(animationElapsedSeconds / AnimationSpeedTransitionSeconds);
                resonatorAnimator.speed = Mathf.Lerp(animationStartSpeed, animationTargetSpeed, normalized);

                if (normalized >= 1f)
                {
                    animationSpeedChanging = false;

                    if (stopAnimationWhenFinished)
                    {
                        resonatorAnimator.SetBool(AnimationBoolName, false);
                        // If an instability shutdown is still fading the song, the coroutine
                        // enables the collider itself after its 3 s fade, which outlasts this 1 s
                        // ramp.
                        if (temporalInstabilityStopCoroutine == null)
                        {
                            playingInteractCollider.enabled = true;
                        }
                        RefreshStartInteractTrigger();
                    }
                }
            }

            // The start button follows the instability level, which can fall while nothing else changes.
            RefreshStartInteractTrigger();

            // The visual reaction runs only after the song has actually started.
            if (!resonatorPlaying || songStartPending)
            {
                return;
            }

            TuningCylinderItem playingCylinder = storedCylinder;
            if (playingCylinder == null)
            {
                StopAudioReaction();
                return;
            }

            // A song that has ended on its own resets the scale to the base value.
            AudioSource songAudioSource = playingCylinder.SongAudioSource;
            if (!songAudioSource.isPlaying)
            {
                StopAudioReaction();
                return;
            }

            if (TemporalInstabilityAPI.GetServerInstabilityLevel(out float temporalInstability)
                && temporalInstability >= TemporalInstabilityStopThreshold)
            {
                // Instability reached the threshold mid-song: the shutdown coroutine stops the
                // animation and fades the song out over 3 s.
                CoroutineTools.Restart(this, ref temporalInstabilityStopCoroutine,
                    StopForTemporalInstability(playingCylinder));
                return;
            }

            songAudioSource.GetOutputData(audioSamples, 0);

            // Mean absolute amplitude of the 64 samples.
            float level = 0f;
            for (var i = 0; i < audioSamples.Length; i++)
            {
                level += Mathf.Abs(audioSamples[i]);
            }

            level /= audioSamples.Length;
            // Example: a mean of 0.03 gives reactiveLevel 0.3 and a target scale of 1.015.
            var reactiveLevel = Mathf.Clamp01(level * AudioReactiveStrength);
            var targetReactiveScale = Mathf.Lerp(
                MinimumAudioReactiveScale,
                MaximumAudioReactiveScale,
                reactiveLevel);
            // Exponential smoothing that does not depend on frame rate. At 60 fps, dt is about
            // 0.0167, so each frame moves about 2% of the remaining distance toward the target.
            var smoothingFactor = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.001f, AudioReactiveSmoothingSeconds));
            audioReactiveCurrentScale = Mathf.Lerp(
                audioReactiveCurrentScale,
                targetReactiveScale,
                smoothingFactor);
            audioReactiveScaleTarget.localScale = audioReactiveBaseScale * audioReactiveCurrentScale;
        }

        /// <summary>
        /// Unsubscribes from the static Dawn events so they no longer call into this surface. It
        /// also hands a still-seated cylinder back to the BasedItemSaving compat layer and disables
        /// the save sync binding, then runs the base cleanup.
        /// </summary>
        public override void OnDestroy()
        {
            DawnItemSaveEvents.OnCollectExtraSaveData -= CollectItemSaveData;
            DawnItemSaveEvents.OnLoadExtraSaveData -= LoadItemSaveData;

            pendingSavedCylinder = null;

            if (storedCylinder != null && Plugin.hasBasedItemSaving)
            {
                BasedItemSavingCompat.Allow(storedCylinder);
            }

            cylinderSync?.Disable();
            base.OnDestroy();
        }

        #endregion Unity

        #region Behaviour

        /// <summary>
        /// Local entry point for the start button. The same checks repeat on the server and on
        /// every peer, because the state may change between the click and each RPC's arrival; a
        /// refused start simply does nothing.
        /// </summary>
        public void StartResonator()
        {
            if (!HasStoredCylinder() || resonatorPlaying)
            {
                return;
            }

            if (TemporalInstabilityAPI.GetServerInstabilityLevel(out float instabilityLevel)
                && instabilityLevel >= TemporalInstabilityStopThreshold)
            {
                return;
            }

            RequestStartResonatorRpc();
        }

        /// <summary>
        /// Any client may send this, since RequireOwnership is false. The server forwards it to
        /// everyone only if its own state agrees.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void RequestStartResonatorRpc()
        {
            // Ignores calls that arrive while the network manager is missing or not listening.
            if (NetworkManager is not { IsListening: true })
            {
                return;
            }

            if (!HasStoredCylinder() || resonatorPlaying)
            {
                return;
            }

            if (TemporalInstabilityAPI.GetServerInstabilityLevel(out float instabilityLevel)
                && instabilityLevel >= TemporalInstabilityStopThreshold)
            {
                return;
            }

            ConfirmStartResonatorRpc();
        }

        /// <summary>
        /// Runs on every client and the host, so each peer sets its own playing state, animation
        /// and sound. LateUpdate starts the song itself later.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ConfirmStartResonatorRpc()
        {
            if (NetworkManager is not { IsListening: true })
            {
                return;
            }

            if (!HasStoredCylinder() || resonatorPlaying)
            {
                return;
            }

            if (TemporalInstabilityAPI.GetServerInstabilityLevel(out float instabilityLevel)
                && instabilityLevel >= TemporalInstabilityStopThreshold)
            {
                return;
            }

            resonatorPlaying = true;
            RefreshStartInteractTrigger();
            playingInteractCollider.enabled = false;
            resonatorAnimator.SetBool(AnimationBoolName, true);
            AudioTools.PlayOneShot(resonatorAudioSource, resonatorStartedClip);
            // Example: a 2.5 s start clip played at Time.time 40 schedules the song for 42.5.
            songStartTime = Time.time + resonatorStartedClip.length;
            songStartPending = true;
            // Speed ramps from its current value, normally 0, to 1 over one second.
            RampAnimatorSpeed(1f, false);
        }

        /// <summary>
        /// Local interaction handler. Only a player who holds a TuningCylinderItem, is not mid-grab
        /// and finds the slot free sends a placement request with their client id and the
        /// cylinder's network reference.
        /// </summary>
        public void PlaceObject(PlayerControllerB playerWhoTriggered)
        {
            if (!playerWhoTriggered.isHoldingObject
                || playerWhoTriggered.isGrabbingObjectAnimation
                || playerWhoTriggered.currentlyHeldObjectServer == null
                || !playerWhoTriggered.currentlyHeldObjectServer.TryGetComponent(
                    out TuningCylinderItem heldCylinder))
            {
                return;
            }

            if (HasStoredCylinder())
            {
                return;
            }

            RequestPlaceRpc((int)playerWhoTriggered.playerClientId,
                heldCylinder.NetworkObject);
        }

        /// <summary>
        /// Reports whether the placement trigger should show its own disabled tip for this player:
        /// true when the slot is taken or the player is not holding a cylinder. Any other trigger,
        /// and a valid placement, return false with an empty tip.
        /// </summary>
        internal bool TryGetDisabledHoverTip(
            PlayerControllerB player, InteractTrigger trigger, out string disabledHoverTip)
        {
            if (trigger == triggerScript)
            {
                if (HasStoredCylinder()
                    || !player.isHoldingObject
                    || player.isGrabbingObjectAnimation
                    || player.currentlyHeldObjectServer == null
                    || !player.currentlyHeldObjectServer.TryGetComponent(
                        out TuningCylinderItem _))
                {
                    disabledHoverTip = trigger.disabledHoverTip;
                    return true;
                }
            }

            disabledHoverTip = string.Empty;
            return false;
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void RequestPlaceRpc(int playerId, NetworkObjectReference cylinderReference)
        {
            if (NetworkManager is not { IsListening: true })
            {
                return;
            }

            // The server refuses when the parent object is not spawned or a cylinder is already
            // seated.
            if (!parentTo.IsSpawned || HasStoredCylinder())
            {
                return;
            }

            var placeableShipObject = parentTo.gameObject.GetComponentInChildren<PlaceableShipObject>();
            placeableShipObject.lastTimeScrapWasPlaced = Time.realtimeSinceStartup;
            ConfirmPlaceRpc(playerId, cylinderReference);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ConfirmPlaceRpc(int playerId, NetworkObjectReference cylinderReference)
        {
            if (NetworkManager is not { IsListening: true })
            {
                return;
            }

            // Only the peer whose local player sent the request drops the held object. It parents
            // the object to parentTo at cylinderPlacement's position, converted into parentTo's
            // local space.
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer != null
                && (int)localPlayer.playerClientId == playerId
                && localPlayer.isHoldingObject
                && !localPlayer.isGrabbingObjectAnimation
                && localPlayer.currentlyHeldObjectServer != null)
            {
                Vector3 parentLocalPosition = parentTo.transform.InverseTransformPoint(cylinderPlacement.position);
                localPlayer.DiscardHeldObject(true, parentTo, parentLocalPosition, false);
            }

            // Every peer, the placer included, then waits for the cylinder's network object.
            // OnCylinderReady stores it as pendingCylinder, and LateUpdate finishes the attach.
            pendingCylinderTimeout = Time.realtimeSinceStartup + PlaceTimeoutSeconds;
            NetworkRefs.WhenReady<TuningCylinderItem>(this, cylinderReference, OnCylinderReady, PlaceTimeoutSeconds, 0);
        }

        #endregion Behaviour

        #region Cylinder

        private void OnCylinderReady(TuningCylinderItem cylinder)
        {
            pendingCylinder = cylinder;
        }

        /// <summary>
        /// Seats a cylinder. It records the cylinder's Dawn key for the save sync, overwriting the
        /// key only when one is found, and marks the cylinder as ignored for the BasedItemSaving
        /// compat layer when that is present. It then loads the song, pins the cylinder and
        /// disables the placement collider, which marks the slot as occupied.
        /// </summary>
        private void AttachCylinder(TuningCylinderItem cylinder, bool playPlacedSound = true)
        {
            storedCylinder = cylinder;
            pendingCylinder = null;
            NamespacedKey<DawnItemInfo> itemKey = FindItems.DawnKey(cylinder);
            if (itemKey != null) storedCylinderKey = itemKey.ToString();
            if (Plugin.hasBasedItemSaving)
            {
                BasedItemSavingCompat.Ignore(cylinder);
            }
            cylinder.LoadSong();
            ApplyCylinderTransform(cylinder);
            scanNodeProperties.subText = string.Empty;
            placementCollider.enabled = false;

            if (playPlacedSound)
            {
                AudioTools.PlayOneShot(resonatorAudioSource, cylinderPlacedClip);
            }

            RefreshStartInteractTrigger();
        }

        /// <summary>
        /// Undoes AttachCylinder when the cylinder is picked up. It stops and unloads the song,
        /// cancels any instability fade, winds the animation down, resets the scale and opens the
        /// slot again. The fields are cleared only if this cylinder is the seated one.
        /// </summary>
        private void DetachCylinder(TuningCylinderItem cylinder)
        {
            if (Plugin.hasBasedItemSaving)
            {
                BasedItemSavingCompat.Allow(cylinder);
            }

            cylinder.StopSong();
            cylinder.UnloadSong();
            AudioTools.PlayOneShot(resonatorAudioSource, cylinderRemovedClip);
            StopTemporalInstabilityShutdown();
            StopResonatorAnimation();
            StopAudioReaction();
            scanNodeProperties.subText = string.Empty;

            if (storedCylinder == cylinder)
            {
                storedCylinder = null;
                storedCylinderKey = string.Empty;
            }

            placementCollider.enabled = true;
            RefreshStartInteractTrigger();
        }

        #endregion Cylinder

        #region Dawn

        private string WriteStoredCylinderData()
        {
            return storedCylinderKey;
        }

        /// <summary>
        /// Flags only the seated cylinder in its own save data; other items are left untouched.
        /// </summary>
        private void CollectItemSaveData(GrabbableObject item, JObject extraData)
        {
            if (storedCylinder == item)
            {
                extraData[ItemExtraDataKey] = true;
            }
        }

        private void LoadItemSaveData(GrabbableObject item, JObject extraData)
        {
            if (item is TuningCylinderItem cylinderItem)
            {
                // A missing flag reads as false.
                if (extraData[ItemExtraDataKey]?.ToObject<bool>() ?? false)
                {
                    pendingSavedCylinder = cylinderItem;
                }
            }
        }

        /// <summary>
        /// Restorer for the save sync. It does nothing when a cylinder is already seated or already
        /// flagged through item data. Otherwise it records the saved key and, if the key is not
        /// blank, attaches the nearest loose cylinder within 12 units of cylinderPlacement whose
        /// Dawn key matches and that the compat layer is not ignoring.
        /// </summary>
        private void RestoreStoredCylinder(string rawItemKey)
        {
            if (HasStoredCylinder() || pendingSavedCylinder != null)
            {
                return;
            }

            storedCylinderKey = rawItemKey;
            if (string.IsNullOrWhiteSpace(rawItemKey))
            {
                return;
            }

            GrabbableObject restored = FindItems.ClosestTo(
                cylinderPlacement.position,
                RestoreSearchRadius,
                item => item is TuningCylinderItem
                    && FindItems.DawnKey(item)?.ToString() == rawItemKey
                    && !item.isHeld
                    && item.playerHeldBy == null
                    && !item.isHeldByEnemy
                    && (!Plugin.hasBasedItemSaving || !BasedItemSavingCompat.IsIgnored(item)));

            if (restored is not TuningCylinderItem cylinder)
            {
                return;
            }

            AttachCylinder(cylinder, false);
            Log.Debug("Resonator cylinder restored");
        }

        #endregion Dawn

        #region InternalHelpers

        /// <summary>
        /// A stored reference alone is not enough: the cylinder counts as seated only while no
        /// player or enemy holds it. Every start and placement path uses this check.
        /// </summary>
        private bool HasStoredCylinder()
        {
            return storedCylinder != null
                && !storedCylinder.isHeld
                && storedCylinder.playerHeldBy == null
                && !storedCylinder.isHeldByEnemy;
        }

        /// <summary>
        /// The start trigger is interactable only with a seated cylinder, no song playing, and
        /// instability below 80 or unreadable. The disabled tip names the first failing reason in
        /// that order; for example, a playing resonator at instability 90 shows the already-active
        /// tip.
        /// </summary>
        private void RefreshStartInteractTrigger()
        {
            var hasStoredCylinder = HasStoredCylinder();
            var hasTemporalInstabilityServerLevel = TemporalInstabilityAPI.GetServerInstabilityLevel(
                out float instabilityLevel);
            var temporalInstabilityShutdown = hasTemporalInstabilityServerLevel
                && instabilityLevel >= TemporalInstabilityStopThreshold;
            var interactable = hasStoredCylinder && !resonatorPlaying && !temporalInstabilityShutdown;
            resonatorStartInteractTrigger.interactable = interactable;

            if (interactable)
            {
                return;
            }

            resonatorStartInteractTrigger.disabledHoverTip = !hasStoredCylinder
                ? NoTuningCylinderHoverTip
                : resonatorPlaying
                    ? ResonatorActiveHoverTip
                    : temporalInstabilityShutdown
                        ? TemporalInstabilityShutdownHoverTip
                        : NoTuningCylinderHoverTip;
        }

        private void ApplyCylinderTransform(TuningCylinderItem cylinder)
        {
            GrabbablePlacement.Place(cylinder, parentTo.transform,
                cylinderPlacement.position, cylinderPlacement.rotation);
        }

        /// <summary>
        /// Clears both playing flags, so LateUpdate neither starts a pending song nor runs the
        /// reaction. The animator is ramped to zero and the bool is cleared at the end of the ramp.
        /// </summary>
        private void StopResonatorAnimation()
        {
            resonatorPlaying = false;
            songStartPending = false;
            RampAnimatorSpeed(0f, true);
        }

        /// <summary>
        /// Starts from the animator's current speed, so a ramp that interrupts another one
        /// continues from wherever the previous one left off.
        /// </summary>
        private void RampAnimatorSpeed(float targetSpeed, bool stopAnimation)
        {
            animationStartSpeed = resonatorAnimator.speed;
            animationTargetSpeed = targetSpeed;
            animationElapsedSeconds = 0f;
            animationSpeedChanging = true;
            stopAnimationWhenFinished = stopAnimation;
        }

        #endregion InternalHelpers

        #region TemporalInstability

        /// <summary>
        /// Shutdown sequence: the animation stop and the cleared scan text happen at once, then the
        /// song fades over 3 s. Only after the fade are the scale and the play collider restored
        /// and the handle cleared.
        /// </summary>
        private IEnumerator StopForTemporalInstability(TuningCylinderItem cylinder)
        {
            StopResonatorAnimation();
            scanNodeProperties.subText = string.Empty;
            yield return cylinder.StopSong(TemporalInstabilityStopSeconds);
            StopAudioReaction();
            playingInteractCollider.enabled = true;
            temporalInstabilityStopCoroutine = null;
        }

        /// <summary>
        /// Cancels a running shutdown, so the steps after its fade do not run.
        /// </summary>
        private void StopTemporalInstabilityShutdown()
        {
            if (temporalInstabilityStopCoroutine != null)
            {
                StopCoroutine(temporalInstabilityStopCoroutine);
                temporalInstabilityStopCoroutine = null;
            }
        }

        #endregion TemporalInstability

        #region AudioReaction

        /// <summary>
        /// Snaps the target back to its base scale and resets the smoothed value, so the next song
        /// starts its smoothing from 1.
        /// </summary>
        private void StopAudioReaction()
        {
            audioReactiveScaleTarget.localScale = audioReactiveBaseScale * MinimumAudioReactiveScale;
            audioReactiveCurrentScale = MinimumAudioReactiveScale;
        }

        #endregion AudioReaction
    }
}
