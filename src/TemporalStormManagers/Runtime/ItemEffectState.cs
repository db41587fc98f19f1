/*
 * Holds the tunable settings for item rust and temporal effects: colors, materials, audio,
 * instability thresholds, scrap value multipliers, name prefixes and a list of temporal roll
 * settings. Its methods clamp values as they are read and build a bitmask that marks every roll as
 * consumed.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

internal class ItemEffectState
{
    internal Color rustColor;
    internal Color temporalGlowColor;
    internal AnimationCurve visualProgressCurve;
    /// <summary>
    /// Starting as an empty array means TemporalRollCount is 0 and the consumed mask is 0 before
    /// any settings are assigned.
    /// </summary>
    internal TemporalStorm.TemporalRollSettings[] temporalRolls = Array.Empty<TemporalStorm.TemporalRollSettings>();
    internal Material OpaqueItemMaterial;
    internal Material TransparentItemMaterial;
    internal AudioClip TemporalStatusClip;
    internal float RustStartInstability;
    internal float FullRustInstability;
    internal float TemporalGlowStrength;
    internal float TemporalVibrationSeconds;
    internal float TemporalVibrationDistance;
    internal float TemporalVibrationFrequency;
    internal float RusticScrapValueMultiplier;
    internal float TemporalScrapValueMultiplier;
    internal string RusticPrefix = string.Empty;
    internal string TemporalPrefix = string.Empty;

    internal int TemporalRollCount => temporalRolls.Length;

    internal Color RustColor => rustColor;

    internal Color TemporalGlowColor => temporalGlowColor;

    internal float EvaluateVisualProgress(float rustProgress)
    {
        // Both the input and the curve's output are clamped to 0..1, so a rust progress of 1.4 is
        // evaluated at 1.
        return Mathf.Clamp01(visualProgressCurve.Evaluate(Mathf.Clamp01(rustProgress)));
    }

    /// <summary>
    /// The index is not range-checked, so callers must keep it below TemporalRollCount.
    /// </summary>
    internal float GetTemporalRollInstability(int index)
    {
        return Utility.ClampInstability(temporalRolls[index].Instability);
    }

    internal float GetTemporalRollChance(int index)
    {
        return Mathf.Clamp01(temporalRolls[index].Chance);
    }

    internal uint GetAllTemporalRollsConsumedMask()
    {
        var mask = 0u;
        // There is one bit per roll, capped at 32 because the mask is a uint, so any roll past the
        // 32nd gets no bit. For example, 3 rolls give 0b111, which is 7.
        var limit = Mathf.Min(temporalRolls.Length, 32);
        for (var i = 0; i < limit; i++) mask |= 1u << i;

        return mask;
    }
}
