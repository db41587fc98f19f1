/*
 * Keeps EntityGlitchState and the pitch tracker in step with enemy lifetimes and changes how some
 * enemies react around locusts. Spawns, through EnemyAI.Start and the masked enemy's own Start,
 * register the enemy and its audio sources; a confirmed death or OnDestroy removes it; radar-mech
 * spotlight and face changes trigger a material refresh. The prefixes return false to skip the
 * original method.
 */
using HarmonyLib;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using UnityEngine;

namespace TemporalStormWeather.Patches;

[HarmonyPatch(typeof(EnemyAI))]
internal static class EnemyAIPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void StartPostfix(EnemyAI __instance)
    {
        EntityGlitchState.EnemySpawned(__instance);
        AudioHelpers.pitchState.TrackEnemyAudioSources(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch("KillEnemy")]
    private static void KillEnemyPostfix(EnemyAI __instance)
    {
        // As a postfix this sees the state after KillEnemy has run, so removal happens only once
        // the enemy is actually flagged dead.
        if (__instance.isEnemyDead) EntityGlitchState.EnemyRemoved(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MaskedPlayerEnemy), "Start")]
    private static void MaskedStartPostfix(MaskedPlayerEnemy __instance)
    {
        EntityGlitchState.EnemySpawned(__instance);
        AudioHelpers.pitchState.TrackEnemyAudioSources(__instance);
    }

    /// <summary>
    /// As a prefix this runs before the original OnDestroy body; an enemy already removed by the
    /// kill postfix is passed to EnemyRemoved again here.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("OnDestroy")]
    private static void OnDestroyPrefix(EnemyAI __instance)
    {
        EntityGlitchState.EnemyRemoved(__instance);
        AudioHelpers.pitchState.RemoveEnemyAudioSources(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch("SetItemInElevatorNonPlayer")]
    private static void SetItemInElevatorNonPlayerPostfix(GrabbableObject gObject)
    {
        if (gObject != null && gObject.TryGetComponent<ItemEffect>(out var itemEffect))
        {
            itemEffect.RefreshShipState();
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RadMechAI), nameof(RadMechAI.EnableSpotlight))]
    private static void RadMechEnableSpotlightPostfix(RadMechAI __instance)
    {
        EntityGlitchState.RadMechMaterialChanged(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RadMechAI), nameof(RadMechAI.DisableSpotlight))]
    private static void RadMechDisableSpotlightPostfix(RadMechAI __instance)
    {
        EntityGlitchState.RadMechMaterialChanged(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RadMechAI), nameof(RadMechAI.FlickerFace))]
    private static void RadMechFlickerFacePostfix(RadMechAI __instance)
    {
        EntityGlitchState.RadMechMaterialChanged(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.OnCollideWithEnemy))]
    private static bool MouthDogCollideEnemyPrefix(EnemyAI collidedEnemy)
    {
        // Returning false skips the dog's own collision handling, so a locust never triggers it.
        return collidedEnemy is not LocustEnemyBase;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.DetectNoise))]
    private static bool MouthDogDetectNoisePrefix(Vector3 noisePosition)
    {
        // The dog's DetectNoise is skipped when a living locust stands within 4 units of the
        // noise.
        return !NoiseSitsOnEnemy(noisePosition, true);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LocustEnemyBase), nameof(LocustEnemyBase.DetectNoise))]
    private static bool LocustDetectNoisePrefix(Vector3 noisePosition)
    {
        // Unlike the dog check, any living enemy near the noise, locust or not, makes the locust
        // ignore it.
        return !NoiseSitsOnEnemy(noisePosition, false);
    }

    // True when a living enemy (only locusts if locustOnly) stands within 4 units of the noise.
    private static bool NoiseSitsOnEnemy(Vector3 noisePosition, bool locustOnly)
    {
        if (RoundManager.Instance == null) return false;
        var enemies = RoundManager.Instance.SpawnedEnemies;
        for (var i = 0; i < enemies.Count; i++)
        {
            var enemy = enemies[i];
            if (enemy.isEnemyDead) continue;
            if (locustOnly && enemy is not LocustEnemyBase) continue;
            // Squared distance against 16 (4 × 4) avoids a square root: a noise 3 units away gives
            // 9 and matches, one 5 units away gives 25 and does not.
            if ((enemy.transform.position - noisePosition).sqrMagnitude <= 16f) return true;
        }
        return false;
    }
}
