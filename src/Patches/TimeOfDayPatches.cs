/*
 * Wraps TimeOfDay.Update to drive the time rush, and suppresses hourly events and vanilla time
 * music during it. The prefix saves meteorShowerAtTime and advances the rush before the original
 * runs. The postfix restores the saved meteor time if the original cleared it during the rush,
 * then ends the rush once it is flagged as finishing.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(TimeOfDay))]
internal static class TimeOfDayPatches
{
    [HarmonyPatch(nameof(TimeOfDay.Update))]
    [HarmonyPrefix]
    private static void UpdatePrefix(TimeOfDay __instance, out float __state)
    {
        __state = __instance.meteorShowerAtTime;
        ThunderlordRoarHelpers.UpdateTimeRush(__instance);
    }

    [HarmonyPatch(nameof(TimeOfDay.Update))]
    [HarmonyPostfix]
    private static void UpdatePostfix(TimeOfDay __instance, float __state)
    {
        // If 0.4 was saved and the original set the time to -1 during a rush, 0.4 is written back
        // so the scheduled shower is kept. Starting it stays blocked by the meteor-shower prefix
        // while the rush is active.
        if (ThunderlordRoarHelpers.timeRushActive && __state > 0 && __instance.meteorShowerAtTime < 0)
        {
            __instance.meteorShowerAtTime = __state;
        }

        if (!ThunderlordRoarHelpers.timeRushFinishing)
        {
            return;
        }

        // The rush is stopped after the original Update has run, so its last frame still counts as
        // rushed.
        ThunderlordRoarHelpers.StopTimeRush();
    }

    [HarmonyPatch(nameof(TimeOfDay.TimeOfDayEvents))]
    [HarmonyPatch(nameof(TimeOfDay.OnHourChanged))]
    [HarmonyPrefix]
    private static bool HourEventsPrefix()
    {
        // Both hourly hooks are skipped while a time rush is active.
        return !ThunderlordRoarHelpers.timeRushActive;
    }

    [HarmonyPatch(nameof(TimeOfDay.playSoundDelayed))]
    [HarmonyPatch(nameof(TimeOfDay.PlayTimeMusicDelayed))]
    [HarmonyPrefix]
    private static bool StopVanillaTimeMusic()
    {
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

        // During a storm, both delayed-music calls are skipped after any playing music has been
        // stopped.
        return false;
    }
}
