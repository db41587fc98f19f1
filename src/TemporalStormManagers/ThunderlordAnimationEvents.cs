/*
 * Plays the giant's footstep, anticipation and roar audio, and drives the roar aura, the screen
 * shakes and the ducking of background audio during a roar. Step methods scale volume and shake by
 * how far the client instability level has moved between the manager's rise start and rise end
 * levels. StartSlowdown lowers background audio to 70 percent and eases the orbit to a stop;
 * StartResumeMoving fades the audio back and eases the orbit up again. Each timed effect runs as a
 * coroutine whose handle is kept in a field, so a new call can stop the one already running.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

namespace TemporalStormWeather.TemporalStormManagers
{
    public class ThunderlordAnimationEvents : MonoBehaviour
    {
        /// <summary>
        /// Source for the step and roar one-shots; the anticipation clip plays on its own source
        /// instead.
        /// </summary>
        internal AudioSource audioSource;

        internal AudioClip stepClipOne;

        internal AudioClip stepClipTwo;

        internal AudioClip stepClipThree;

        internal AudioSource anticipationSource;

        internal AudioClip anticipationClip;

        /// <summary>
        /// Starts empty rather than null, so the roar picker and RoarAudioClips can read its Length
        /// with no null check.
        /// </summary>
        internal AudioClip[] roarClips = Array.Empty<AudioClip>();

        internal ThunderlordRoarThunderLibrary roarThunderLibrary;

        /// <summary>
        /// Step volume at full instability progress; PlayStepSound scales it down by the progress.
        /// </summary>
        internal float maximumStepAudioVolume;

        internal float insideStepAudioVolumeMultiplier;

        internal float insideStepCameraShakeMultiplier;

        /// <summary>
        /// Step shake magnitude at full instability progress; zero or less turns off step shake
        /// entirely.
        /// </summary>
        internal float maximumStepCameraShakeMagnitude;

        internal float stepCameraShakeDurationSeconds;

        internal VisualEffect roarAura;

        internal ThunderlordManager thunderlordManager;

        internal Animator animator;


        /// <summary>
        /// Handles are cleared by their own coroutines when they end, so a null handle means
        /// nothing is running.
        /// </summary>
        internal Coroutine stepCameraShakeCoroutine;

        internal Coroutine roarCameraShakeCoroutine;

        internal Coroutine roarBackgroundAudioCoroutine;

        private static readonly int RoarTriggerHash = Animator.StringToHash("RoarTrigger");

        internal PlayerControllerB localPlayer;

        private const float RoarCameraShakeMagnitude = 0.13f;

        private const float RoarCameraShakeRiseSeconds = 0.5f;

        private const float RoarCameraShakeFallSeconds = 8f;

        private const float RoarBackgroundAudioMultiplier = 0.7f;

        private const float RoarBackgroundAudioLowerSeconds = 5f;

        private const float RoarBackgroundAudioRestoreSeconds = 5f;

        /// <summary>
        /// Builds a new array on each read, in the order one, two, three.
        /// </summary>
        internal AudioClip[] AudioClips => new[] { stepClipOne, stepClipTwo, stepClipThree };

        /// <summary>
        /// Joins every roar-related clip into one array: anticipation first, then the roar clips,
        /// then the library's thunder clips. With 3 roar clips and 2 thunder clips the result has 6
        /// entries, the anticipation clip at index 0, the roars at 1 to 3 and the thunder at 4 and
        /// 5.
        /// </summary>
        internal AudioClip[] RoarAudioClips
        {
            get
            {
                AudioClip[] roarThunderAudio = RoarThunderClips;
                var results = new AudioClip[1 + roarClips.Length + roarThunderAudio.Length];
                int index = 0;

                results[index++] = anticipationClip;

                roarClips.AsSpan().CopyTo(results.AsSpan(index, roarClips.Length));
                index += roarClips.Length;

                roarThunderAudio.AsSpan().CopyTo(results.AsSpan(index, roarThunderAudio.Length));
                index += roarThunderAudio.Length;

                return results;
            }
        }

        /// <summary>
        /// Falls back to an empty array when no library is assigned, so RoarAudioClips still gets a
        /// valid length.
        /// </summary>
        internal AudioClip[] RoarThunderClips => roarThunderLibrary != null ? roarThunderLibrary.ThunderClips : Array.Empty<AudioClip>();

        public void PlayStepSoundOne()
        {
            PlayStepSound(stepClipOne);
        }

        public void PlayStepSoundTwo()
        {
            PlayStepSound(stepClipTwo);
        }

        public void PlayStepSoundThree()
        {
            PlayStepSound(stepClipThree);
        }

        /// <summary>
        /// Begins the roar slowdown: cancels any running fade, snaps the multiplier back to 1 so
        /// the duck starts from full volume, then sets the orbit target to 0. ApplyThunderlordState
        /// then eases the orbit speed toward 0 rather than stopping it at once.
        /// </summary>
        public void StartSlowdown()
        {
            CoroutineTools.Stop(this, ref roarBackgroundAudioCoroutine);

            AudioHelpers.state.roarVolumeMultiplier = 1f;
            AudioHelpers.SetTemporalInstabilityLevel(
                AudioHelpers.state,
                AudioHelpers.state.temporalInstabilityLevel
            );

            // With no manager the orbit is left alone, but the audio still ducks.
            if (thunderlordManager != null)
            {
                thunderlordManager.targetOrbitSpeedMultiplier = 0f;
            }

            Log.Debug(
                "Lowering background audio to 70 percent over 5 seconds"
            );

            CoroutineTools.Start(
                this,
                ref roarBackgroundAudioCoroutine,
                LowerBackgroundAudio()
            );
        }

        public void PlayAnticipation()
        {
            AudioHelpers.PlayOneShot(
                anticipationSource,
                anticipationClip,
                1f
            );
        }

        /// <summary>
        /// Picks one roar clip at random; the int Range overload excludes its upper bound, so any
        /// index from 0 to Length-1 can come up. It does nothing when no round is running or no
        /// clips are set.
        /// </summary>
        public void PlayRoarSound()
        {
            if (
                RoundManager.Instance == null
                || roarClips.Length == 0
            )
            {
                return;
            }

            AudioClip roarAudio = roarClips[UnityEngine.Random.Range(
                0,
                roarClips.Length
            )];

            AudioHelpers.PlayOneShot(
                audioSource,
                roarAudio,
                1f
            );
        }

        /// <summary>
        /// Unlike StartSlowdown, this sets both the current and the target speed to 0, so the orbit
        /// halts on the next frame with no easing.
        /// </summary>
        public void StopMoving()
        {
            if (thunderlordManager != null)
            {
                thunderlordManager.orbitSpeedMultiplier = 0f;
                thunderlordManager.targetOrbitSpeedMultiplier = 0f;
            }
        }

        /// <summary>
        /// Starts the fade back from whatever multiplier is current, so an interrupted duck left at
        /// 0.85 fades from 0.85 rather than from 0.7. Setting the target to 1 lets
        /// ApplyThunderlordState ease the orbit back up.
        /// </summary>
        public void StartResumeMoving()
        {
            CoroutineTools.Stop(this, ref roarBackgroundAudioCoroutine);

            if (thunderlordManager != null)
            {
                thunderlordManager.targetOrbitSpeedMultiplier = 1f;
            }

            float startingMultiplier =
                AudioHelpers.state.roarVolumeMultiplier;

            Log.Debug(
                string.Format(
                    "Restoring background audio from {0:0} percent over 5 seconds",
                    startingMultiplier * 100f
                )
            );

            CoroutineTools.Start(
                this,
                ref roarBackgroundAudioCoroutine,
                RestoreBackgroundAudio(startingMultiplier)
            );
        }

        /// <summary>
        /// Snaps both orbit speed values to 1, ending any easing that StartResumeMoving began.
        /// </summary>
        public void FinishResumeMoving()
        {
            if (thunderlordManager != null)
            {
                thunderlordManager.orbitSpeedMultiplier = 1f;
                thunderlordManager.targetOrbitSpeedMultiplier = 1f;
            }
        }

        public void ExecuteRoarEffects()
        {
            TemporalInstabilityManager
                .TriggerThunderlordRoarEffects();
        }

        /// <summary>
        /// Restarts the roar's visual effect on the manager's aura transform. If any of the
        /// manager, the transform or the asset is missing, it logs a warning and returns.
        /// </summary>
        internal void RoarAura()
        {
            if (thunderlordManager == null)
            {
                Log.Warn(
                    "Thunderlord roar aura manager is missing"
                );
                return;
            }

            if (thunderlordManager.thunderlordRoarAuraTransform == null)
            {
                Log.Warn(
                    "Thunderlord roar aura transform is missing"
                );
                return;
            }

            var auraAsset = TemporalStormAssets.ThunderlordRoarAura;
            if (auraAsset == null)
            {
                Log.Warn(
                    "Thunderlord roar aura asset is missing"
                );
                return;
            }

            // The component is added the first time it is needed and is then reused. It stays
            // disabled until its asset is assigned.
            if (roarAura == null)
            {
                roarAura = thunderlordManager.thunderlordRoarAuraTransform
                    .gameObject
                    .AddComponent<VisualEffect>();
                roarAura.enabled = false;
                roarAura.visualEffectAsset = auraAsset;
                Log.Debug(
                    "Created Thunderlord roar aura component"
                );
            }

            // Stop, then Reinit, then Play restarts the effect from scratch, even if an earlier
            // roar's aura is still running. Enabling comes first because
            // SetThunderlordGameObjectActive disables the component when the giant hides.
            roarAura.enabled = true;
            roarAura.Stop();
            roarAura.Reinit();
            roarAura.Play();

            Log.Debug(
                "Played Thunderlord roar aura"
            );
        }

        /// <summary>
        /// Only sets the animator trigger; ThunderlordManager calls this once each time the server
        /// instability level reaches 100.
        /// </summary>
        internal void StartRoar()
        {
            if (animator != null)
            {
                animator.SetTrigger(RoarTriggerHash);
            }
        }

        /// <summary>
        /// Restart replaces any roar shake already in progress, so a second roar starts its
        /// envelope again from zero.
        /// </summary>
        internal void StartRoarScreenEffects()
        {
            CoroutineTools.Restart(
                this,
                ref roarCameraShakeCoroutine,
                StartRoarCameraShake()
            );
        }

        /// <summary>
        /// Same reset as the start of StartSlowdown, with no new fade afterwards; the background
        /// audio jumps straight back to full volume.
        /// </summary>
        internal void ResetRoarBackgroundAudioVolume()
        {
            CoroutineTools.Stop(this, ref roarBackgroundAudioCoroutine);

            AudioHelpers.state.roarVolumeMultiplier = 1f;
            AudioHelpers.SetTemporalInstabilityLevel(
                AudioHelpers.state,
                AudioHelpers.state.temporalInstabilityLevel
            );
        }

        /// <summary>
        /// Returns the instability progress used to scale step audio and shake. The rise levels
        /// come from the manager, or default to 70 and 100 when there is none. It returns 0 when no
        /// client instability level is available, which silences the steps.
        /// </summary>
        private float GetInstabilityAmount()
        {
            float riseStartInstability = 70f;
            float riseEndInstability = 100f;

            if (thunderlordManager != null)
            {
                riseStartInstability =
                    thunderlordManager.thunderlordRiseStartInstability;

                riseEndInstability =
                    thunderlordManager.thunderlordRiseEndInstability;
            }

            bool hasClientInstability = TemporalInstabilityAPI
                .GetClientInstabilityLevel(
                    out float instabilityLevel
                );

            if (!hasClientInstability)
            {
                return 0f;
            }

            return Utility.InstabilityProgress(
                instabilityLevel,
                riseStartInstability,
                riseEndInstability
            );
        }

        /// <summary>
        /// Shakes the camera once for a step over stepCameraShakeDurationSeconds. The amount
        /// follows a sine arch that is 0 at the start, reaches the full magnitude halfway through
        /// and falls back to 0 at the end.
        /// </summary>
        private IEnumerator StartStepCameraShake(float magnitude)
        {
            float elapsedSeconds = 0f;
            // Random seeds give each step its own noise path; X and Y use separate seeds so they
            // don't move together.
            float seedX = UnityEngine.Random.value * 100f;
            float seedY = UnityEngine.Random.value * 100f;

            while (elapsedSeconds < stepCameraShakeDurationSeconds)
            {
                elapsedSeconds += Time.deltaTime;

                float normalizedTime = Mathf.Clamp01(
                    elapsedSeconds / stepCameraShakeDurationSeconds
                );

                float curveAmount = Mathf.Sin(
                    normalizedTime * Mathf.PI
                );

                // Sampling the noise 24 units per second makes the jitter fast; mapping the noise
                // with *2-1 moves it from the range 0..1 to -1..1, so the camera moves both ways
                // around its rest position.
                float noiseTime = elapsedSeconds * 24f;

                float shakeX =
                    (
                        Mathf.PerlinNoise(
                            seedX,
                            noiseTime
                        ) * 2f - 1f
                    )
                    * magnitude
                    * curveAmount;

                float shakeY =
                    (
                        Mathf.PerlinNoise(
                            seedY,
                            noiseTime
                        ) * 2f - 1f
                    )
                    * magnitude
                    * curveAmount;

                ScreenEffectsHelpers.SetFootstep(
                    new Vector3(
                        shakeX,
                        shakeY,
                        0f
                    ),
                    magnitude * curveAmount
                );

                yield return null;
            }

            // Clears the footstep offset once the loop ends, so no leftover offset stays on the
            // camera.
            ScreenEffectsHelpers.ClearFootstep();

            stepCameraShakeCoroutine = null;
        }

        /// <summary>
        /// Roar shake lasts 8.5 seconds: a linear rise over 0.5 s, then a linear fall over 8 s. At
        /// 0.25 s the envelope is 0.5, giving a magnitude of 0.065. At 4.5 s it is (4.5-0.5)/8 =
        /// 0.5 into the fall, so the envelope is again 0.5. The envelope also drives the airborne
        /// rust effect.
        /// </summary>
        private IEnumerator StartRoarCameraShake()
        {
            float elapsedSeconds = 0f;
            float seedX = UnityEngine.Random.value * 100f;
            float seedY = UnityEngine.Random.value * 100f;

            while (elapsedSeconds < RoarCameraShakeRiseSeconds + RoarCameraShakeFallSeconds)
            {
                elapsedSeconds += Time.deltaTime;

                float envelope = elapsedSeconds <= RoarCameraShakeRiseSeconds
                    ? Mathf.Lerp(0f, 1f, elapsedSeconds / RoarCameraShakeRiseSeconds)
                    : Mathf.Lerp(
                        1f,
                        0f,
                        (elapsedSeconds - RoarCameraShakeRiseSeconds)
                        / RoarCameraShakeFallSeconds
                    );

                float noiseTime = elapsedSeconds * 24f;

                float currentMagnitude =
                    RoarCameraShakeMagnitude
                    * envelope;

                float shakeX =
                    (
                        Mathf.PerlinNoise(
                            seedX,
                            noiseTime
                        ) * 2f - 1f
                    ) * currentMagnitude;

                float shakeY =
                    (
                        Mathf.PerlinNoise(
                            seedY,
                            noiseTime
                        ) * 2f - 1f
                    ) * currentMagnitude;

                ScreenEffectsHelpers.SetRoar(
                    new Vector3(
                        shakeX,
                        shakeY,
                        0f
                    ),
                    currentMagnitude,
                    envelope
                );

                ScreenEffectsHelpers.SetRoarAirborneRust(
                    envelope
                );

                yield return null;
            }

            ScreenEffectsHelpers.ClearRoar();
            ScreenEffectsHelpers.ClearRoarAirborneRust();

            roarCameraShakeCoroutine = null;
        }

        /// <summary>
        /// Ducks background audio from 1 to 0.7 over 5 seconds with SmoothStep easing; halfway
        /// through, the eased time is 0.5 and the multiplier 0.85. Each frame it passes the current
        /// level back unchanged; only the multiplier has moved.
        /// </summary>
        private IEnumerator LowerBackgroundAudio()
        {
            float elapsedSeconds = 0f;

            while (elapsedSeconds < RoarBackgroundAudioLowerSeconds)
            {
                elapsedSeconds += Time.deltaTime;

                float normalizedTime = Mathf.Clamp01(
                    elapsedSeconds / RoarBackgroundAudioLowerSeconds
                );

                float easedTime = Mathf.SmoothStep(
                    0f,
                    1f,
                    normalizedTime
                );

                AudioHelpers.state.roarVolumeMultiplier =
                    Mathf.Lerp(
                        1f,
                        RoarBackgroundAudioMultiplier,
                        easedTime
                    );

                AudioHelpers.SetTemporalInstabilityLevel(
                    AudioHelpers.state,
                    AudioHelpers.state.temporalInstabilityLevel
                );

                yield return null;
            }

            // Sets the final value exactly, because the last frame's lerp may land slightly short
            // of 0.7.
            AudioHelpers.state.roarVolumeMultiplier =
                RoarBackgroundAudioMultiplier;

            AudioHelpers.SetTemporalInstabilityLevel(
                AudioHelpers.state,
                AudioHelpers.state.temporalInstabilityLevel
            );

            roarBackgroundAudioCoroutine = null;

            Log.Debug(
                "Background audio reached 70 percent for the roar"
            );
        }

        /// <summary>
        /// Fades from startingMultiplier back to 1 over 5 seconds with the same easing. From 0.7,
        /// halfway gives 0.85.
        /// </summary>
        private IEnumerator RestoreBackgroundAudio(
            float startingMultiplier
        )
        {
            float elapsedSeconds = 0f;

            while (elapsedSeconds < RoarBackgroundAudioRestoreSeconds)
            {
                elapsedSeconds += Time.deltaTime;

                float normalizedTime = Mathf.Clamp01(
                    elapsedSeconds / RoarBackgroundAudioRestoreSeconds
                );

                float easedTime = Mathf.SmoothStep(
                    0f,
                    1f,
                    normalizedTime
                );

                AudioHelpers.state.roarVolumeMultiplier =
                    Mathf.Lerp(
                        startingMultiplier,
                        1f,
                        easedTime
                    );

                AudioHelpers.SetTemporalInstabilityLevel(
                    AudioHelpers.state,
                    AudioHelpers.state.temporalInstabilityLevel
                );

                yield return null;
            }

            AudioHelpers.state.roarVolumeMultiplier = 1f;

            AudioHelpers.SetTemporalInstabilityLevel(
                AudioHelpers.state,
                AudioHelpers.state.temporalInstabilityLevel
            );

            roarBackgroundAudioCoroutine = null;

            Log.Debug(
                "Restored background audio volume"
            );
        }

        /// <summary>
        /// Volume is the instability progress times the maximum volume, scaled again indoors; at a
        /// progress of 0.5, a maximum of 0.8 and an indoor multiplier of 0.5, that gives 0.2. The
        /// shake that follows runs only with a manager, a positive maximum magnitude, a progress
        /// above 0.001 and a gameplay camera.
        /// </summary>
        private void PlayStepSound(
            AudioClip audioClip
        )
        {
            if (RoundManager.Instance == null)
            {
                return;
            }

            float stepVolume =
                GetInstabilityAmount()
                * maximumStepAudioVolume;

            // The local player is looked up on each step rather than cached once, and the method
            // returns before any shake if there is none.
            localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer == null)
            {
                return;
            }

            if (localPlayer.isInsideFactory)
            {
                stepVolume *= insideStepAudioVolumeMultiplier;
            }

            AudioHelpers.PlayOneShot(
                audioSource,
                audioClip,
                stepVolume
            );

            if (
                thunderlordManager == null
                || maximumStepCameraShakeMagnitude <= 0f
            )
            {
                return;
            }

            float instabilityAmount =
                GetInstabilityAmount();

            if (instabilityAmount <= 0.001f)
            {
                return;
            }

            localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (
                localPlayer == null
                || localPlayer.gameplayCamera == null
            )
            {
                return;
            }

            if (localPlayer.isInsideFactory)
            {
                instabilityAmount *= insideStepCameraShakeMultiplier;
            }

            // Stops any earlier step shake and clears its offset before starting a new one, so
            // quick steps don't stack offsets.
            CoroutineTools.Stop(
                this,
                ref stepCameraShakeCoroutine
            );

            ScreenEffectsHelpers.ClearFootstep();

            // Example: a maximum magnitude of 0.2 at a progress of 0.5 outdoors gives a peak
            // offset of 0.1.
            CoroutineTools.Start(
                this,
                ref stepCameraShakeCoroutine,
                StartStepCameraShake(
                    maximumStepCameraShakeMagnitude
                    * instabilityAmount
                )
            );
        }
    }
}
