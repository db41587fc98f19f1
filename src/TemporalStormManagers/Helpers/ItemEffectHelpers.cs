/*
 * Initialise copies configured values into one private settings object and publishes it through
 * Settings, and Clear withdraws it by setting Settings back to null. Readers such as AudioHelpers
 * use Settings with a null check, because it is null before Initialise runs and again after Clear.
 */
using System;
using HarmonyLib;
using HatLib.Tools;
using Unity.Netcode;
using UnityEngine;
using TemporalStormWeather.Items;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using Object = UnityEngine.Object;
namespace TemporalStormWeather.TemporalStormManagers.Helpers;
internal static class ItemEffectHelpers
{
#region Variables
/// <summary>
/// The same instance is reused on every Initialise, so a later call overwrites its fields in place
/// instead of creating new settings.
/// </summary>
private static readonly ItemEffectState state = new ItemEffectState();
internal static ItemEffectState Settings { get; private set; }
#endregion

/// <summary>Stores the configured scrap-item transformation values.</summary>
#region Internal Methods
internal static void Initialise(Material opaqueMaterial, Material transparentMaterial, AudioClip statusClip, Color rustColor, Color temporalGlowColor, AnimationCurve visualProgressCurve)
{
  // Publish the shared state as the active settings.
  Settings = state;

  // Copy every config-backed roll before network sync or item spawning reads it.
  state.temporalRolls = new TemporalStorm.TemporalRollSettings[TemporalStorm.ItemTemporalRollInstabilities.Length];
  // Each roll pairs the instability and chance at the same index, so the chance array needs at
  // least as many entries as the instability array or indexing throws.
  for (int index = 0; index < state.temporalRolls.Length; index++)
  {
    state.temporalRolls[index] = new TemporalStorm.TemporalRollSettings
    {
      Instability = TemporalStorm.ItemTemporalRollInstabilities[index],
      Chance = TemporalStorm.ItemTemporalRollChances[index],
    };
  }

  state.rustColor = rustColor;
  state.temporalGlowColor = temporalGlowColor;
  // A missing curve falls back to the identity curve, so progress 0.5 maps to 0.5.
  state.visualProgressCurve = visualProgressCurve ?? AnimationCurve.Linear(timeStart: 0f, valueStart: 0f, timeEnd: 1f, valueEnd: 1f);
  state.OpaqueItemMaterial = opaqueMaterial;
  state.TransparentItemMaterial = transparentMaterial;
  state.TemporalStatusClip = statusClip;
  state.RustStartInstability = TemporalStorm.ItemRustStartInstability;
  state.FullRustInstability = TemporalStorm.ItemFullRustInstability;
  state.TemporalGlowStrength = TemporalStorm.ItemTemporalGlowStrength;
  state.TemporalVibrationSeconds = TemporalStorm.ItemTemporalVibrationSeconds;
  state.TemporalVibrationDistance = TemporalStorm.ItemTemporalVibrationDistance;
  state.TemporalVibrationFrequency = TemporalStorm.ItemTemporalVibrationFrequency;
  state.RusticScrapValueMultiplier = TemporalStorm.ItemRusticScrapValueMultiplier;
  state.TemporalScrapValueMultiplier = TemporalStorm.ItemTemporalScrapValueMultiplier;
  state.RusticPrefix = TemporalStorm.ItemRusticPrefix;
  state.TemporalPrefix = TemporalStorm.ItemTemporalPrefix;
}
#endregion

/// <summary>Releases the shared runtime state during storm cleanup.</summary>
#region Internal Methods
internal static void Clear()
{
  // Only clear the settings while they still point at the shared state.
  if (Settings == state)
  {
    Settings = null;
  }
}
#endregion
}
