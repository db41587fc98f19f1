/*
 * Plays a looping song on the item's AudioSource, fading its volume up to the configured maximum,
 * clamped to 0–1. It can stop the song at once, or wind it down over a given time by easing pitch
 * and volume to zero before the full stop. Audio data for the clip is loaded and unloaded through
 * separate calls.
 */
using System.Collections;
using HatLib.Tools;
using TemporalStormWeather.API;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Items {
    public class TuningCylinderItem : GrabbableObject {
        [Header("Music")]
        [SerializeField]
        internal AudioSource SongAudioSource;

        [SerializeField]
        private AudioClip songClip;

        [SerializeField]
        private float songFadeInSeconds = 0.75f;

        [SerializeField]
        internal string SongDisplayName = string.Empty;

        private Coroutine songFadeCoroutine;
        private float songVolume;

        private void Awake() {
            songVolume = Mathf.Clamp01(ConfigManager.MaxTuningCylinderAudioVolume.Value);

            SongAudioSource.loop = true;
        }

        internal void PlaySong() {
            SongAudioSource.pitch = 1f;
            SongAudioSource.volume = 0f;
            // Volume starts at 0 so the fade coroutine ramps it up. Restart replaces any fade
            // already running.
            AudioTools.SwapClip(SongAudioSource, songClip, true);

            this.Restart(ref songFadeCoroutine, FadeSongVolume());
        }

        internal void LoadSong() {
            songClip.LoadAudioData();
        }

        internal void StopSong() {
            this.Stop(ref songFadeCoroutine);
            AudioTools.Stop(SongAudioSource);
            AudioTools.SwapClip(SongAudioSource, null);
            SongAudioSource.pitch = 1f;
            // Pitch and volume are reset so a stopped source is left at normal settings.
            SongAudioSource.volume = songVolume;
        }

        internal void UnloadSong() {
            songClip.UnloadAudioData();
        }

        /// <summary>
        /// Pitch and volume ease to zero along a SmoothStep curve from their values at call time. A
        /// duration of zero or less skips the loop and stops at once.
        /// </summary>
        internal IEnumerator StopSong(float seconds) {
            this.Stop(ref songFadeCoroutine);

            float originalPitch = SongAudioSource.pitch;
            float originalVolume = SongAudioSource.volume;
            var elapsedSeconds = 0f;

            while (elapsedSeconds < seconds) {
                elapsedSeconds += Time.deltaTime;

                var t = Mathf.SmoothStep(0f, 1f, elapsedSeconds / seconds);
                SongAudioSource.pitch = Mathf.Lerp(originalPitch, 0f, t);
                SongAudioSource.volume = Mathf.Lerp(originalVolume, 0f, t);

                yield return null;
            }

            StopSong();
        }

        private IEnumerator FadeSongVolume() {
            var elapsedSeconds = 0f;

            while (elapsedSeconds < songFadeInSeconds) {
                elapsedSeconds += Time.deltaTime;
                // Example: with a volume of 1 and a 0.75-second fade, 0.375 seconds in gives 0.5.
                SongAudioSource.volume = Mathf.Lerp(0f, songVolume, elapsedSeconds / songFadeInSeconds);
                yield return null;
            }

            // The final exact value also covers a fade time of zero or less, where the loop never
            // runs. Clearing the handle marks the fade as finished.
            SongAudioSource.volume = songVolume;
            songFadeCoroutine = null;
        }
    }
}
