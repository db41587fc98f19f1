/*
 * Keeps a vehicle's audio sources in the shared pitch state. Sources are registered after Awake
 * and again after Start, and removed in a prefix before OnDisable runs. The removal count is
 * logged only when it is nonzero.
 */
using HarmonyLib;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(VehicleController))]
internal static class VehicleControllerPatches
{
    [HarmonyPatch(nameof(VehicleController.Awake))]
    [HarmonyPostfix]
    private static void AwakePostfix(VehicleController __instance)
    {
        AudioHelpers.pitchState.TrackVehicleAudioSources(__instance);
    }

    [HarmonyPatch(nameof(VehicleController.Start))]
    [HarmonyPostfix]
    private static void StartPostfix(VehicleController __instance)
    {
        AudioHelpers.pitchState.TrackVehicleAudioSources(__instance);
    }

    [HarmonyPatch(nameof(VehicleController.OnDisable))]
    [HarmonyPrefix]
    private static void OnDisablePrefix(VehicleController __instance)
    {
        // Removal runs before the original OnDisable, while the vehicle's objects are still in
        // place.
        var removed = AudioHelpers.pitchState.RemoveAudioSources(__instance.gameObject);
        if (removed > 0)
        {
            Log.Debug($"Audio pitching removed {removed} vehicle audio sources");
        }
    }
}
