/*
 * Once each animation-event audio player has finished Start, its audio sources are handed to the
 * shared pitch state for tracking.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(PlayAudioAnimationEvent))]
internal static class PlayAudioAnimationEventPatches
{
    [HarmonyPatch(nameof(PlayAudioAnimationEvent.Start))]
    [HarmonyPostfix]
    private static void StartPostfix(PlayAudioAnimationEvent __instance)
    {
        AudioHelpers.pitchState.TrackAnimationAudioSources(__instance);
    }
}
