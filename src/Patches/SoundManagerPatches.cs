/*
 * Lets the temporal storm replace ambient sound and outside music. The ambient prefix skips the
 * game's ambient sound whenever AudioHelpers reports that it played instability ambience instead.
 * During a storm, the music prefix stops any playing music and time-of-day music and skips the
 * original.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(SoundManager))]
internal static class SoundManagerPatches
{
    [HarmonyPatch(nameof(SoundManager.PlayAmbientSound))]
    [HarmonyPrefix]
    private static bool PlayTemporalInstabilityAmbience(SoundManager __instance, bool syncedForAllPlayers)
    {
        // The helper returns true when it handled the sound, and the inversion turns that into a
        // skip of the original.
        return !AudioHelpers.PlayTemporalInstabilityAmbience(__instance, syncedForAllPlayers);
    }

    [HarmonyPatch(nameof(SoundManager.SetOutsideMusicValues))]
    [HarmonyPatch(nameof(SoundManager.PlayRandomOutsideMusic))]
    [HarmonyPrefix]
    private static bool StopVanillaOutsideMusic()
    {
        // Outside a storm the original runs untouched.
        if (!TemporalStorm.active)
        {
            return true;
        }

        if (SoundManager.Instance.musicSource.isPlaying)
        {
            HatLib.Tools.AudioTools.Stop(SoundManager.Instance.musicSource, false);
        }

        if (TimeOfDay.Instance.TimeOfDayMusic.isPlaying)
        {
            HatLib.Tools.AudioTools.Stop(TimeOfDay.Instance.TimeOfDayMusic, false);
        }

        // Returning false skips the game's music selection for as long as the storm is active.
        return false;
    }
}
