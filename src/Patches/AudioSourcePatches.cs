/*
 * Harmony postfixes on the AudioSource playback methods report each start and stop to
 * AudioHelpers.pitchState, but only while TemporalStorm.active is set, so outside a storm the
 * patched calls pass through unchanged. Every Play overload, PlayDelayed, PlayScheduled and both
 * PlayOneShot overloads count as a start, and the parameterless Stop counts as a stop.
 */
using System;
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(AudioSource))]
internal static class AudioSourcePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.Play), new Type[] { })]
    private static void PlayPostfix(AudioSource __instance)
    {
        if (TemporalStorm.active) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.Play), typeof(ulong))]
    private static void PlayDelayedSamplesPostfix(AudioSource __instance)
    {
        if (TemporalStorm.active) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.PlayDelayed), typeof(float))]
    private static void PlayDelayedPostfix(AudioSource __instance)
    {
        if (TemporalStorm.active) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.PlayScheduled), typeof(double))]
    private static void PlayScheduledPostfix(AudioSource __instance)
    {
        if (TemporalStorm.active) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.PlayOneShot), typeof(AudioClip))]
    private static void PlayOneShotPostfix(AudioSource __instance, AudioClip clip)
    {
        // A one-shot given a null clip is not reported, so only calls that had something to play
        // reach AudioPlaybackStarted.
        if (TemporalStorm.active && clip != null) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
    private static void PlayOneShotWithVolumePostfix(AudioSource __instance, AudioClip clip)
    {
        if (TemporalStorm.active && clip != null) AudioHelpers.pitchState.AudioPlaybackStarted(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(AudioSource.Stop), new Type[] { })]
    private static void StopPostfix(AudioSource __instance)
    {
        if (TemporalStorm.active) AudioHelpers.pitchState.AudioPlaybackStopped(__instance);
    }
}
