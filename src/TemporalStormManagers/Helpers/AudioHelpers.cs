using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Dawn;
using HarmonyLib;
using HatLib.Tools;
using UnityEngine;
using TemporalStormWeather.API;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using static TemporalStormWeather.Utils.Utility;
namespace TemporalStormWeather.TemporalStormManagers.Helpers;
/// <summary>
/// Static audio helpers for the storm: four instability-level ambience loops that crossfade into
/// each other, pitch-distortion settings, and weighted ambience barks chosen by player location.
/// </summary>
internal static class AudioHelpers
{
#region Variables
/// <summary>
/// Single shared state for the ambience loops; every static method reads and writes this one
/// instance unless a manager is passed in.
/// </summary>
internal static readonly AudioState state = new AudioState();
internal static readonly PitchState pitchState = new PitchState();
/// <summary>
/// The crossfade runs for one second of scaled game time, since the loop adds Time.deltaTime each
/// frame.
/// </summary>
private const float CrossfadeSeconds = 1f;
#endregion

#region Internal Methods
internal static void ResetAudio()
{
  // Stop the crossfade first, so it cannot restart a source after the loops below are silenced.
  CoroutineTools.Stop(node: state.coroutineOwner, routine: ref state.crossfadeCoroutine);
  StopInactiveLoops(manager: state);
  // With currentLoop cleared, the next level change always counts as a loop switch and runs a
  // fresh crossfade.
  state.currentLoop = default;
  state.temporalInstabilityLevel = 0.0f;
  // A multiplier of 1 means no roar attenuation. The volume formula multiplies by it, so leaving
  // it at 0 would mute every loop.
  state.roarVolumeMultiplier = 1f;
}
#endregion

#region Internal Methods
internal static void Initialise(TemporalStorm owner, TemporalStorm.AudioLoopSettings lowInstability, TemporalStorm.AudioLoopSettings mediumInstability, TemporalStorm.AudioLoopSettings highInstability, TemporalStorm.AudioLoopSettings extremeInstability)
{
  // Copy the configured level thresholds into the runtime audio state.
  state.coroutineOwner = owner;
  // Loops are silent below 25 and reach full volume at 90. The 90 matches the level where the
  // extreme loop takes over.
  state.volumeIncreaseStartInstability = TemporalStorm.AudioVolumeIncreaseStartInstability;
  state.maximumVolumeInstability = TemporalStorm.AudioMaximumVolumeInstability;

  // Store each configured instability loop before preparing its audio source.
  state.lowInstability = lowInstability;
  state.mediumInstability = mediumInstability;
  state.highInstability = highInstability;
  state.extremeInstability = extremeInstability;
  // Calls the overload that takes an AudioState, which builds the loop array and prepares the
  // sources.
  Initialise(manager: state);
}
#endregion

#region Internal Methods
/// <summary>
/// Fills the shared pitch state. Distortion only acts between instability 90 and 100.
/// </summary>
internal static void ConfigurePitch(TemporalStorm.PitchBlacklist blacklist)
{
  // Store the pitch blacklist and the source patterns.
  PitchState state = pitchState;
  state.blacklist = blacklist;
  state.exactSourceNames = TemporalStorm.PitchExactSourceNames;
  state.hierarchyPathContains = TemporalStorm.PitchHierarchyPathContains;

  // Direction, rate retargeting, and effect ranges use the configured values.
  state.startsAtInstability = TemporalStorm.PitchStartsAtInstability;
  state.fullAtInstability = TemporalStorm.PitchFullAtInstability;
  // A pitch offset of 0.35 around normal pitch 1 gives about 0.65 to 1.35 at full effect. The
  // pitch is then held within 0.1 to 3.0.
  state.maximumPitchOffset = TemporalStorm.PitchMaximumOffset;
  state.pitchMoveSpeed = TemporalStorm.PitchMoveSpeed;
  // The pitch target is re-rolled at a random interval of 0.12 to 0.32 seconds, and pitch moves
  // toward it at pitchMoveSpeed.
  state.minimumRetargetSeconds = TemporalStorm.PitchMinimumRetargetSeconds;
  state.maximumRetargetSeconds = TemporalStorm.PitchMaximumRetargetSeconds;
  state.minimumPitch = TemporalStorm.PitchMinimum;
  state.maximumPitch = TemporalStorm.PitchMaximum;

  // Extra DSP ranges keep normal playback clean until instability reaches the cap.
  state.maximumDistortion = TemporalStorm.PitchMaximumDistortion;
  state.maximumChorusDepth = TemporalStorm.PitchMaximumChorusDepth;
  state.minimumChorusRate = TemporalStorm.PitchMinimumChorusRate;
  state.maximumChorusRate = TemporalStorm.PitchMaximumChorusRate;
  state.chorusDelay = TemporalStorm.PitchChorusDelay;
  state.maximumChorusWetMix = TemporalStorm.PitchMaximumChorusWetMix;
  // 22000 Hz low-pass and 10 Hz high-pass leave the audible band nearly untouched. At full
  // instability the band narrows to about 45 Hz to 12500 Hz.
  state.stableLowPassFrequency = TemporalStorm.PitchStableLowPassFrequency;
  state.unstableLowPassFrequency = TemporalStorm.PitchUnstableLowPassFrequency;
  state.stableHighPassFrequency = TemporalStorm.PitchStableHighPassFrequency;
  state.unstableHighPassFrequency = TemporalStorm.PitchUnstableHighPassFrequency;

  // Stable speed lets Unity interpolate pitch between scans without large jumps.
  state.processInterval = TemporalStorm.PitchProcessInterval;
  state.effectMoveSpeed = TemporalStorm.PitchEffectMoveSpeed;
}
#endregion

#region Internal Methods
internal static void ResetPitch()
{
  // Return tracked sources to their original tuning before the next round or lobby.
  pitchState.RestoreTrackedSources(clearSources: true);
  pitchState.instabilityLevel = 0.0f;
  pitchState.glitchStrength = 0.0f;
  // Clearing this flag makes the next round rescan its audio sources from scratch.
  pitchState.initialSourceScanComplete = false;
}
#endregion

#region Internal Methods
/// <summary>
/// Order matters: StopInactiveLoops and the level selection assume low to extreme. A source that
/// fails setup marks the whole set not ready.
/// </summary>
internal static void Initialise(AudioState manager)
{
  // Register the four loops from lowest to highest severity.
  manager.instabilityLoops =
  [
    manager.lowInstability,
    manager.mediumInstability,
    manager.highInstability,
    manager.extremeInstability,
  ];
  // Set to true first. Any loop with a null source clears it, and SetTemporalInstabilityLevel then
  // ignores every level change.
  manager.audioSourcesReady = true;
  for (int index = 0; index < manager.instabilityLoops.Length; index++)
  {
    TemporalStorm.AudioLoopSettings loop = manager.instabilityLoops[index];
    if (!Configure2DAudioSource(audioSource: loop.AudioSource, loop: true))
    {
      manager.audioSourcesReady = false;
      continue;
    }

    // Prepare the clips and make sure every looping source starts silent.
    loop.AudioSource.SwapClip(audioClip: loop.AudioClip);
    // Setup set volume to 0, and stopping here means no loop is heard until a level first selects
    // one.
    loop.AudioSource.Stop(gentleStop: true);
  }
}
#endregion

#region Internal Methods
internal static void SetTemporalInstabilityLevel(AudioState manager, float value)
{
  // Ignore level changes until source preparation has completed after scene load.
  if (!manager.audioSourcesReady)
  {
    return;
  }

  // Normalise the level before selecting its loop and audible volume.
  manager.temporalInstabilityLevel = ClampInstability(value: value);
  // Level bands: below 25 low, below 55 medium, below 90 high, and 90 or more extreme. For
  // example, 60 picks the high loop.
  TemporalStorm.AudioLoopSettings destinationLoop = manager.temporalInstabilityLevel < 25.0f
    ? manager.lowInstability
    : manager.temporalInstabilityLevel < 55.0f
      ? manager.mediumInstability
      : manager.temporalInstabilityLevel < 90.0f
        ? manager.highInstability
        : manager.extremeInstability;

  // Volume changes even when the loop stays the same.
  if (destinationLoop == manager.currentLoop)
  {
    // While a crossfade is running, the coroutine keeps applying the new volume itself, so setting
    // it here would fight the blend.
    if (manager.currentLoop == null || manager.crossfadeCoroutine != null)
    {
      return;
    }

    // Keep the correct source playing and apply the new level volume immediately.
    StopInactiveLoops(manager: manager, firstKeptLoop: manager.currentLoop);
    // A loop with no clip is held at zero volume rather than left at a stale level.
    manager.currentLoop.AudioSource.volume = manager.currentLoop.AudioClip != null
      ? InstabilityVolume(manager: manager)
      : 0.0f;
    return;
  }

  // Stop loops that take no part in the crossfade so voices do not fight.
  StopInactiveLoops(manager: manager, firstKeptLoop: manager.currentLoop, secondKeptLoop: destinationLoop);
  // Restart stops any running crossfade. Its half-faded source becomes previousLoop and fades from
  // its current volume.
  CoroutineTools.Restart(node: manager.coroutineOwner, coroutine: ref manager.crossfadeCoroutine, routine: CrossfadeToLoop(manager: manager, nextLoop: destinationLoop));
}
#endregion

#region Private Methods
/// <summary>Fades one ambience loop into another without cutting either source.</summary>
private static IEnumerator CrossfadeToLoop(AudioState manager, TemporalStorm.AudioLoopSettings nextLoop)
{
  // Capture the outgoing source and its current volume before changing selection.
  TemporalStorm.AudioLoopSettings previousLoop = manager.currentLoop;
  // currentLoop is switched before the fade starts, so level changes during the fade compare
  // against the new target.
  manager.currentLoop = nextLoop;

  AudioSource previousSource = null;
  if (previousLoop != null)
  {
    previousSource = previousLoop.AudioSource;
  }

  AudioSource nextSource = nextLoop.AudioSource;
  float previousStartVolume = 0f;
  if (previousSource != null)
  {
    previousStartVolume = previousSource.volume;
  }

  // nextSource is used here before its null check below. It assumes every registered loop has a
  // source, which holds once audioSourcesReady is true.
  float nextStartVolume = nextSource.volume;

  // Start playback only when the destination has a clip to play.
  if (nextLoop.AudioClip != null && nextSource != null)
  {
    nextSource.SwapClip(audioClip: nextLoop.AudioClip);
    // A source that is still playing, for example one faded out partway by an interrupted
    // crossfade, keeps its playback position.
    if (!nextSource.isPlaying)
    {
      nextSource.time = 0f;
      nextSource.Play();
    }
  }

  // Blend both sources over the crossfade duration.
  for (float elapsedSeconds = 0; elapsedSeconds < CrossfadeSeconds;)
  {
    elapsedSeconds += Time.deltaTime;
    // SmoothStep eases both ends. elapsed can pass 1 second on the last frame, and the clamp
    // inside SmoothStep caps blend at 1.
    float blend = Mathf.SmoothStep(from: 0.0f, to: 1.0f, t: elapsedSeconds / CrossfadeSeconds);
    if (previousSource != null)
    {
      previousSource.volume = Mathf.Lerp(a: previousStartVolume, b: 0.0f, t: blend);
    }

    if (nextSource != null)
    {
      nextSource.volume = nextLoop.AudioClip != null
        ? Mathf.Lerp(a: nextStartVolume, b: InstabilityVolume(manager: manager), t: blend)
        : 0.0f;
    }

    yield return null;
  }

  // Stop the rest so only the selected level source remains.
  if (previousSource != null)
  {
    previousSource.Stop(gentleStop: true);
  }

  if (nextSource != null)
  {
    nextSource.volume = nextLoop.AudioClip != null
      ? InstabilityVolume(manager: manager)
      : 0.0f;
  }

  StopInactiveLoops(manager: manager, firstKeptLoop: nextLoop);
  // Clearing the handle lets same-loop level changes apply their volume directly again.
  manager.crossfadeCoroutine = null;
}
#endregion

#region Private Methods
/// <summary>
/// Volume is 0 below the start level, then rises from 0.1 to 1.0 up to the end level. For example,
/// level 57.5 with 25 to 90 gives progress 0.5 and volume 0.55, before the multipliers.
/// </summary>
private static float InstabilityVolume(AudioState manager)
{
  // Keep the source at zero volume until instability reaches the configured start point.
  if (manager.temporalInstabilityLevel < manager.volumeIncreaseStartInstability)
  {
    return 0f;
  }

  // Protect against a misconfigured end point equal to the start point.
  float endInstability = Mathf.Max(
    a: manager.volumeIncreaseStartInstability + 0.01f,
    b: manager.maximumVolumeInstability);

  // Map the remaining storm level into an audible range without jumping to full volume.
  float scaledVolume = Mathf.Lerp(
    a: 0.1f,
    b: 1.0f,
    t: InstabilityProgress(
      temporalInstabilityLevel: manager.temporalInstabilityLevel,
      startLevel: manager.volumeIncreaseStartInstability,
      fullLevel: endInstability));

  // Combine loop, configured, and announcement roar attenuation into the final value.
  return scaledVolume * manager.maximumAudioVolume * manager.roarVolumeMultiplier;
}
#endregion

#region Internal Methods
/// <summary>
/// Gathers every clip the storm can play, with no nulls or duplicates, for preloading and
/// unloading.
/// </summary>
internal static AudioClip[] GetStormAudioClips(AudioState manager, WarningState warningManager, AudioClip landingStingerClip, AudioClip spatialTearOpenClip)
{
  // Read the spawned companion animation events for sounds not held on the level weather prefab.
  ThunderlordAnimationEvents animationEvents = UnityEngine.Object.FindFirstObjectByType<ThunderlordAnimationEvents>(findObjectsInactive: FindObjectsInactive.Include);

  // Thunderlord roar sounds live on its shockwave component.
  ThunderlordRoarShockwave roarShockwave = UnityEngine.Object.FindFirstObjectByType<ThunderlordRoarShockwave>(findObjectsInactive: FindObjectsInactive.Include);

  // Fall back to an empty array so hazard clips can always be appended when present.
  AudioClip[] companionClips = Array.Empty<AudioClip>();
  AudioClip[] roarClips = Array.Empty<AudioClip>();
  if (animationEvents != null)
  {
    AudioClip[] footstepAndChaseClips = animationEvents.AudioClips;
    AudioClip[] roarAudioClips = animationEvents.RoarAudioClips;
    companionClips = [.. footstepAndChaseClips, .. roarAudioClips];
  }

  if (roarShockwave != null)
  {
    roarClips = roarShockwave.AudioClips;
  }

  // Loop clips, stingers and the item status clip may be null here. The dedupe pass below removes
  // them.
  List<AudioClip> candidateClips = [manager.lowInstability.AudioClip, manager.mediumInstability.AudioClip, manager.highInstability.AudioClip, manager.extremeInstability.AudioClip, landingStingerClip, spatialTearOpenClip];
  candidateClips.Add(item: ItemEffectHelpers.Settings?.TemporalStatusClip);
  candidateClips.AddRange(collection: GetAmbienceAudioClips());

  // Include storm ambience and alarm clips so local preloading keeps them resident.
  candidateClips.AddRange(collection: WarningHelpers.GetAudioClips(manager: warningManager));
  candidateClips.AddRange(collection: companionClips);
  candidateClips.AddRange(collection: roarClips);

  // Include the temporal rift clips from the hazard prefab.
  TemporalStormHazardLibrary hazardLibrary = TemporalStorm.HazardLibrary;
  if (hazardLibrary != null && hazardLibrary.TemporalRiftPrefab != null)
  {
    TemporalRift temporalRift = hazardLibrary.TemporalRiftPrefab.GetComponentInChildren<TemporalRift>(includeInactive: true);
    if (temporalRift != null)
    {
      candidateClips.AddRange(collection: temporalRift.AudioClips);
    }
  }

  // Include the clips of each locust variant.
  for (int index = 0; index < locustEnemyKeys.Length; index++)
  {
    // Locust variants that are not registered, or whose prefab has no LocustEnemyBase, are
    // skipped.
    if (!LethalContent.Enemies.TryGetValue(key: locustEnemyKeys[index], info: out DawnEnemyInfo locustInfo) || locustInfo.EnemyType.enemyPrefab == null || !locustInfo.EnemyType.enemyPrefab.TryGetComponent(component: out LocustEnemyBase locustEnemy))
    {
      continue;
    }

    candidateClips.AddRange(collection: locustEnemy.AudioClips);
  }

  List<AudioClip> stormAudioClips = [];
  HashSet<AudioClip> seenClips = [];
  for (int index = 0; index < candidateClips.Count; index++)
  {
    AudioClip audioClip = candidateClips[index];
    // The HashSet keeps the first occurrence, so the result stays in order with no repeats.
    if (audioClip == null || !seenClips.Add(item: audioClip))
    {
      continue;
    }

    stormAudioClips.Add(item: audioClip);
  }

  return [.. stormAudioClips];
}
#endregion

#region Private Methods
/// <summary>
/// Both kept loops default to null. With no arguments, every loop is stopped.
/// </summary>
private static void StopInactiveLoops(AudioState manager, TemporalStorm.AudioLoopSettings firstKeptLoop = null, TemporalStorm.AudioLoopSettings secondKeptLoop = null)
{
  // Stop every loop that is not kept
  for (int index = 0; index < manager.instabilityLoops.Length; index++)
  {
    TemporalStorm.AudioLoopSettings loop = manager.instabilityLoops[index];
    if (loop == firstKeptLoop || loop == secondKeptLoop)
    {
      continue;
    }

    AudioSource audioSource = loop.AudioSource;
    if (audioSource == null)
    {
      continue;
    }

    audioSource.Stop(gentleStop: true);
  }
}
#endregion

#region Internal Methods
/// <summary>
/// Returns false for a null source so callers can mark setup failed. The source is made fully 2D,
/// not started on awake, and silent by default.
/// </summary>
internal static bool Configure2DAudioSource(AudioSource audioSource, bool loop, float volume = 0f)
{
  if (audioSource == null)
  {
    return false;
  }

  audioSource.spatialBlend = 0f;
  audioSource.loop = loop;
  audioSource.playOnAwake = false;
  audioSource.volume = volume;
  return true;
}
#endregion

#region Internal Methods
internal static void PlayOneShot(AudioSource audioSource, AudioClip audioClip, float volume = 1f)
{
  if (audioSource == null || audioClip == null)
  {
    return;
  }

  audioSource.PlayOneShot(clip: audioClip, volumeScale: volume);
}
#endregion

#region Internal Methods
internal static void LoadAudioClips(params AudioClip[] audioClips)
{
  // Track clips that Unity actually began loading so repeated code paths do not overcount them
  int loadedCount = 0;
  for (int index = 0; index < audioClips.Length; index++)
  {
    AudioClip audioClip = audioClips[index];
    // Load returns true when loading starts, so the log counts clips that were actually requested.
    if (audioClip.Load())
    {
      loadedCount++;
    }
  }

  if (loadedCount > 0)
  {
    Log.Info($"Loaded {loadedCount} audio clips");
  }
}
#endregion

#region Internal Methods
internal static void UnloadAudioClips(params AudioClip[] audioClips)
{
  // Count clips that were actually loaded before being unloaded
  int unloadedCount = 0;
  for (int index = 0; index < audioClips.Length; index++)
  {
    AudioClip audioClip = audioClips[index];
    // A null element throws on Load or Unload. Callers must pass clips already filtered, as
    // GetStormAudioClips does.
    if (audioClip.Unload())
    {
      unloadedCount++;
    }
  }

  if (unloadedCount > 0)
  {
    Log.Info($"Unloaded {unloadedCount} audio clips");
  }
}
#endregion

#region Internal Methods
internal static AudioClip[] GetAmbienceAudioClips()
{
  // Convert each storm ambience category into individual clip references
  AudioClip[] insideAudioClips = Array.ConvertAll(array: GetClips(category: TemporalStormAmbienceCategory.Inside), converter: clip => clip.audioClip);
  AudioClip[] shipAudioClips = Array.ConvertAll(array: GetClips(category: TemporalStormAmbienceCategory.Ship), converter: clip => clip.audioClip);
  AudioClip[] outsideAudioClips = Array.ConvertAll(array: GetClips(category: TemporalStormAmbienceCategory.Outside), converter: clip => clip.audioClip);
  return [.. insideAudioClips, .. shipAudioClips, .. outsideAudioClips];
}
#endregion

#region Internal Methods
/// <summary>
/// Returning false tells the game's caller that no storm ambience was played.
/// </summary>
internal static bool PlayTemporalInstabilityAmbience(SoundManager soundManager, bool syncedForAllPlayers)
{
  // Ambience exists only while the storm is active.
  if (!TemporalStorm.active)
  {
    return false;
  }

  // Preserve the game's retry decision when the storm library is unavailable.
  if (temporalStormLevelAmbience == null)
  {
    return false;
  }

  // Choose the ambience pool from where the local player stands.
  TemporalStormAmbienceCategory category = soundManager.localPlayer.isInsideFactory
    ? TemporalStormAmbienceCategory.Inside
    : soundManager.localPlayer.isInHangarShipRoom
      ? TemporalStormAmbienceCategory.Ship
      : TemporalStormAmbienceCategory.Outside;
  RandomAudioClip[] clips = GetClips(category: category);
  // Fails when the pool is empty or every chance is zero.
  if (!ChooseClipIndex(clips: clips, clipIndex: out int clipIndex))
  {
    return false;
  }

  // Keep the original volume swings, but confine them to the chosen category.
  float volume = UnityEngine.Random.Range(minInclusive: 0.0f, maxInclusive: 1.0f) < 0.4f
    ? UnityEngine.Random.Range(minInclusive: 0.3f, maxInclusive: 0.8f)
    : UnityEngine.Random.Range(minInclusive: 0.7f, maxInclusive: 0.9f);

  if (!syncedForAllPlayers)
  {
    return PlayTemporalAmbienceLocal(category: (int)category, clipIndex: clipIndex, volume: volume);
  }

  // Only category and index are sent, so each client looks the clip up in its own library.
  return TemporalInstabilityAPI.SendTemporalAmbience(category: (int)category, clipIndex: clipIndex, volume: volume);
}
#endregion

#region Internal Methods
internal static bool PlayTemporalAmbienceLocal(int category, int clipIndex, float volume)
{
  if (temporalStormLevelAmbience == null)
  {
    return false;
  }

  // Validate the indices because a mod mismatch or stale RPC must not throw on the client.
  RandomAudioClip[] clips = GetClips(category: (TemporalStormAmbienceCategory)category);
  if (clips == null || clipIndex < 0 || clipIndex >= clips.Length)
  {
    return false;
  }

  AudioClip audioClip = clips[clipIndex].audioClip;
  if (audioClip == null)
  {
    return false;
  }

  // Use the game's local two-dimensional bark path for every clip.
  SoundManager.Instance.PlaySoundAroundLocalPlayer(audioClip, volume);
  return true;
}
#endregion

#region Private Methods
/// <summary>
/// Never returns null. A missing library or category array becomes an empty pool.
/// </summary>
private static RandomAudioClip[] GetClips(TemporalStormAmbienceCategory category)
{
  // Guard the field before indexing it so missing references become an empty pool.
  TemporalStormAmbienceLibrary library = temporalStormLevelAmbience;
  if (library == null)
  {
    return Array.Empty<RandomAudioClip>();
  }

  // Keep Inside and Ship distinct while sharing the outdoor pool for all other locations.
  return (category switch
  {
    TemporalStormAmbienceCategory.Inside => library.insideAmbienceTemporalInstability,
    TemporalStormAmbienceCategory.Ship => library.shipAmbienceTemporalInstability,
    _ => library.outsideAmbienceTemporalInstability,
  }) ?? Array.Empty<RandomAudioClip>();
}
#endregion

#region Private Methods
private static bool ChooseClipIndex(RandomAudioClip[] clips, out int clipIndex)
{
  // An empty pool chooses no clip.
  clipIndex = -1;
  if (clips == null || clips.Length == 0)
  {
    return false;
  }

  // Total the configured chances so authored clips remain weighted within the pool.
  int totalChance = 0;
  for (int index = 0; index < clips.Length; index++)
  {
    // Negative chances count as zero, so they can neither win nor shift the other weights.
    totalChance += Mathf.Max(0, clips[index].chance);
  }

  if (totalChance <= 0)
  {
    return false;
  }

  // Weighted pick: with chances 1 and 3, rolls 0 fall on the first clip and rolls 1 to 3 on the
  // second.
  int randomRoll = UnityEngine.Random.Range(minInclusive: 0, maxExclusive: totalChance);
  int cumulativeChance = 0;
  for (int index = 0; index < clips.Length; index++)
  {
    cumulativeChance += Mathf.Max(0, clips[index].chance);
    if (randomRoll < cumulativeChance)
    {
      clipIndex = index;
      return true;
    }
  }

  return false;
}

#endregion
#region Shared variables

internal static TemporalStormAmbienceLibrary temporalStormLevelAmbience = null;
private static readonly NamespacedKey<DawnEnemyInfo>[] locustEnemyKeys =
  [
    Keys.LocustEnemyInfo,
    Keys.SawbladeLocustEnemyInfo,
    Keys.CorruptLocustEnemyInfo,
  ];
#endregion
}
