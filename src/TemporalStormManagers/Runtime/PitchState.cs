/*
 * Distorts the pitch and filter chain of in-scene audio sources, and of other players'
 * walkie-talkie voices, in proportion to a temporal instability level. StartAudioPitching builds
 * the set of eligible sources from the ship, unlockables, items, enemies, animation events,
 * vehicles and map props, and the Track, Register and Remove methods keep that set current
 * afterwards. UpdateAudioPitching runs one pass every processInterval seconds: it switches
 * pitching on or off around startsAtInstability, scans a rolling slice of sources for playback,
 * smooths glitchStrength toward its target and writes per-source glitch values. Original pitch and
 * filter settings are captured before the first write and written back when a source stops, is
 * removed or the level falls, and RestoreTrackedSources undoes everything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

/// <summary>
/// All collections here hold Unity object references, and Unity's equality makes a destroyed object
/// compare equal to null, so destroyed sources are found and purged lazily during passes rather
/// than when they are destroyed.
/// </summary>
internal class PitchState
{
    /// <summary>
    /// blacklist.Sources is copied into assignedBlacklistedSources at each StartAudioPitching;
    /// exactSourceNames must equal the AudioSource's name, while hierarchyPathContains is a
    /// substring test on the slash-joined path built in IsSourceBlacklisted.
    /// </summary>
    internal TemporalStorm.PitchBlacklist blacklist = new();
    internal string[] exactSourceNames = [];
    internal string[] hierarchyPathContains = [];

    /// <summary>
    /// Every eligible source, used for membership and duplicate tests; AddSource adds to this set
    /// and to sourceSequence together.
    /// </summary>
    private readonly HashSet<AudioSource> sources = [];
    /// <summary>
    /// The same sources in insertion order, so UpdateAudioPitching can walk them
    /// RollingSourceCheckCount at a time using sourceCheckIndex.
    /// </summary>
    private readonly List<AudioSource> sourceSequence = [];
    /// <summary>
    /// Sources seen playing while pitching is active; only these receive glitch writes on each
    /// pass.
    /// </summary>
    private readonly HashSet<AudioSource> activeSources = [];
    /// <summary>
    /// Sources reported as started by AudioPlaybackStarted before isPlaying turned true; each pass
    /// promotes them once they play, or drops them if they left sources.
    /// </summary>
    private readonly HashSet<AudioSource> pendingSources = [];
    /// <summary>
    /// Captured originals and filter references per source; an entry outlives stop and start cycles
    /// so its filters are reused, and goes only when the source is removed, blacklisted or
    /// everything is cleared.
    /// </summary>
    private readonly Dictionary<AudioSource, TrackedAudioSource> trackedSources = [];
    /// <summary>
    /// Null-free copy of blacklist.Sources for constant-time lookup in IsSourceBlacklisted.
    /// </summary>
    private readonly HashSet<AudioSource> assignedBlacklistedSources = [];
    /// <summary>
    /// Registered roots kept across scans so each StartAudioPitching can re-add their sources; null
    /// entries are pruned at every scan.
    /// </summary>
    private readonly HashSet<PlayAudioAnimationEvent> animationAudioEvents = [];
    private readonly HashSet<AutoParentToShip> shipUnlockables = [];
    private readonly HashSet<VehicleController> vehicles = [];
    /// <summary>
    /// Scratch list for removals, needed because a HashSet cannot be modified while it is being
    /// enumerated; as a field, one list is reused by every pass.
    /// </summary>
    private readonly List<AudioSource> sourcesToRemove = [];
    /// <summary>
    /// Walkie voice state keyed by player client index; walkieVoicesToRemove is its removal buffer.
    /// </summary>
    private readonly Dictionary<int, TrackedWalkieVoice> trackedWalkieVoices = [];
    private readonly List<int> walkieVoicesToRemove = [];
    /// <summary>
    /// Upper bound on sources checked for playback per pass; with 100 sources, passes cover indices
    /// 0 to 31, 32 to 63 and 64 to 95, and the fourth covers 96 to 99 and wraps to the start.
    /// </summary>
    private const int RollingSourceCheckCount = 32;

    /// <summary>
    /// Tuning values assigned from outside this class. The two instability thresholds bound the
    /// effect ramp, the pitch, distortion, chorus and filter values are blended between their
    /// stable and unstable ends by per-source strength, and processInterval is the pass length in
    /// seconds and also the time step for retarget countdowns and the rates pitchMoveSpeed and
    /// effectMoveSpeed.
    /// </summary>
    internal float startsAtInstability;
    internal float fullAtInstability;
    internal float maximumPitchOffset;
    internal float pitchMoveSpeed;
    internal float minimumRetargetSeconds;
    internal float maximumRetargetSeconds;
    internal float minimumPitch;
    internal float maximumPitch;
    internal float maximumDistortion;
    internal float maximumChorusDepth;
    internal float minimumChorusRate;
    internal float maximumChorusRate;
    internal float chorusDelay;
    internal float maximumChorusWetMix;
    internal float stableLowPassFrequency;
    internal float unstableLowPassFrequency;
    internal float stableHighPassFrequency;
    internal float unstableHighPassFrequency;
    internal float processInterval;
    internal float effectMoveSpeed;

    /// <summary>
    /// instabilityLevel is written clamped by SetTemporalInstabilityLevel; glitchStrength is the
    /// smoothed overall strength that each pass moves toward the instability progress;
    /// initialSourceScanComplete is set by StartAudioPitching and gates most tracking methods.
    /// </summary>
    internal float instabilityLevel;
    internal float glitchStrength;
    internal bool initialSourceScanComplete;

    /// <summary>
    /// processElapsedSeconds accumulates frame time between passes, sourceCheckIndex is the rolling
    /// cursor into sourceSequence, and pitchingThresholdActive records whether the last pass was at
    /// or above startsAtInstability, so activation and deactivation each happen once per crossing.
    /// </summary>
    private float processElapsedSeconds;
    private int activeWalkieVoiceCount;
    private int sourceCheckIndex;
    private bool pitchingThresholdActive;

    /// <summary>
    /// The clamping rule lives in Utils.Utility.ClampInstability; the new level takes effect on the
    /// next pass.
    /// </summary>
    internal void SetTemporalInstabilityLevel(float value)
    {
        instabilityLevel = TemporalStormWeather.Utils.Utility.ClampInstability(value);
    }

    /// <summary>
    /// Resets per-round state and rebuilds the eligible source set. pitchingThresholdActive is
    /// cleared so AddSource marks nothing active; the first later pass that finds the level above
    /// the threshold fills activeSources from what is playing. sources, sourceSequence and
    /// trackedSources are not cleared here, so entries from an earlier scan stay unless
    /// RestoreTrackedSources(true) ran before.
    /// </summary>
    internal void StartAudioPitching(IReadOnlyList<GrabbableObject> activeItems)
    {
        initialSourceScanComplete = true;
        processElapsedSeconds = 0f;
        sourceCheckIndex = 0;
        pitchingThresholdActive = false;
        activeSources.Clear();
        pendingSources.Clear();
        assignedBlacklistedSources.Clear();

        // The blacklist set is rebuilt before any AddAudioSources call because AddSource consults
        // IsSourceBlacklisted; null entries are skipped.
        for (int i = 0; i < blacklist.Sources.Length; i++)
        {
            if (blacklist.Sources[i] != null)
            {
                assignedBlacklistedSources.Add(blacklist.Sources[i]);
            }
        }

        StartOfRound startOfRound = StartOfRound.Instance;
        RoundManager roundManager = RoundManager.Instance;

        // Each logged count covers only sources newly added by that step; a source already in
        // sources, from an earlier step or scan, is not counted again.
        int elevatorSourceCount = AddAudioSources(startOfRound.elevatorTransform.gameObject);
        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {elevatorSourceCount} ship audio sources");

        int unlockableSourceCount = 0;
        foreach (GameObject shipUnlockable in startOfRound.SpawnedShipUnlockables.Values)
        {
            unlockableSourceCount += AddAudioSources(shipUnlockable);
        }

        // Destroyed registrations are pruned first, and the rest are scanned only when their ID
        // indexes the unlockables list and that entry is not in storage.
        shipUnlockables.RemoveWhere(shipUnlockable => shipUnlockable == null);
        foreach (AutoParentToShip shipUnlockable in shipUnlockables)
        {
            int unlockableID = shipUnlockable.unlockableID;
            if (unlockableID >= 0
                && unlockableID < startOfRound.unlockablesList.unlockables.Count
                && !startOfRound.unlockablesList.unlockables[unlockableID].inStorage)
            {
                unlockableSourceCount += AddAudioSources(shipUnlockable.gameObject);
            }
        }

        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {unlockableSourceCount} unlockable audio sources");

        int grabbableSourceCount = 0;
        for (int i = 0; i < activeItems.Count; i++)
        {
            grabbableSourceCount += AddAudioSources(activeItems[i].gameObject);
        }
        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {grabbableSourceCount} grabbable audio sources");

        int enemySourceCount = 0;
        for (int i = 0; i < roundManager.SpawnedEnemies.Count; i++)
        {
            EnemyAI enemy = roundManager.SpawnedEnemies[i];
            // Null enemies and enemies deriving from LocustEnemyBase are never scanned.
            if (enemy != null && enemy is not Enemies.LocustEnemyBase)
            {
                enemySourceCount += AddAudioSources(enemy.gameObject);
            }
        }

        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {enemySourceCount} enemy audio sources");

        // Events under a player or a LocustEnemyBase, searching inactive parents too, are dropped
        // from the registry, matching the filter in TrackAnimationAudioSources.
        animationAudioEvents.RemoveWhere(animationAudioEvent =>
            animationAudioEvent == null || animationAudioEvent.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>(true) != null || animationAudioEvent.GetComponentInParent<Enemies.LocustEnemyBase>(true) != null);

        int animationAudioSourceCount = 0;
        foreach (PlayAudioAnimationEvent animationAudioEvent in animationAudioEvents)
        {
            animationAudioSourceCount += AddAnimationAudioSources(animationAudioEvent);
        }

        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {animationAudioSourceCount} animation event audio sources");

        // Vehicles stay registered while inactive but are scanned only when isActiveAndEnabled.
        vehicles.RemoveWhere(vehicle => vehicle == null);
        int vehicleSourceCount = 0;
        foreach (VehicleController vehicle in vehicles)
        {
            if (vehicle.isActiveAndEnabled)
            {
                vehicleSourceCount += AddAudioSources(vehicle.gameObject);
            }
        }

        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {vehicleSourceCount} vehicle audio sources");

        int mapPropAudioSourceCount = 0;
        // Map props are scanned through roundManager.mapPropsContainer only when it exists.
        if (roundManager.mapPropsContainer != null)
        {
            mapPropAudioSourceCount = AddAudioSources(roundManager.mapPropsContainer);
        }

        TemporalStormWeather.Utils.Log.Debug($"Audio pitching found {mapPropAudioSourceCount} map prop audio sources");
        TemporalStormWeather.Utils.Log.Debug($"Audio pitching cached {sources.Count} eligible audio sources");
        // The walkie counter restarts at zero; UpdateWalkieVoices logs whenever
        // trackedWalkieVoices differs from it.
        activeWalkieVoiceCount = 0;
        TemporalStormWeather.Utils.Log.Debug("Audio pitching found 0 active walkie voice channels");
    }

    /// <summary>
    /// One effect pass, run once processInterval of deltaTime has accumulated. The accumulator
    /// resets to zero rather than subtracting, so with processInterval 0.25 and 0.1 s frames a pass
    /// runs at 0.3 s and the extra 0.05 s is dropped.
    /// </summary>
    internal void UpdateAudioPitching(float deltaTime)
    {
        if (!initialSourceScanComplete)
        {
            return;
        }

        processElapsedSeconds += deltaTime;
        if (processElapsedSeconds < processInterval)
        {
            return;
        }
        processElapsedSeconds = 0f;

        // Below the start threshold everything is restored once, on the falling crossing; later
        // passes below it only return.
        if (instabilityLevel < startsAtInstability)
        {
            if (pitchingThresholdActive)
            {
                pitchingThresholdActive = false;
                glitchStrength = 0f;
                RestoreAffectedSources();
                RestoreWalkieVoices();
                activeSources.Clear();
                pendingSources.Clear();
                TemporalStormWeather.Utils.Log.Debug("Audio pitching deactivated and restored active audio sources");
            }
            return;
        }

        // On the rising crossing the whole sequence is walked backward so RemoveAt does not skip
        // entries, purging destroyed sources and marking each currently playing one active.
        if (!pitchingThresholdActive)
        {
            pitchingThresholdActive = true;
            sourceCheckIndex = 0;
            for (int i = sourceSequence.Count - 1; i >= 0; i--)
            {
                AudioSource source = sourceSequence[i];
                if (source == null)
                {
                    sources.Remove(source);
                    activeSources.Remove(source);
                    pendingSources.Remove(source);
                    trackedSources.Remove(source);
                    sourceSequence.RemoveAt(i);
                    continue;
                }
                if (source.isPlaying)
                {
                    activeSources.Add(source);
                }
            }
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching activated with {activeSources.Count} playing audio sources");
        }

        // At most RollingSourceCheckCount entries per pass. Removing a destroyed entry leaves the
        // cursor in place so the next entry slides into that slot, but still uses one of this
        // pass's checks; sources that stopped are left for the glitch loop below to remove.
        int sourceChecksThisInterval = Mathf.Min(RollingSourceCheckCount, sourceSequence.Count);
        for (int i = 0; i < sourceChecksThisInterval && sourceSequence.Count > 0; i++)
        {
            if (sourceCheckIndex >= sourceSequence.Count)
            {
                sourceCheckIndex = 0;
            }

            AudioSource source = sourceSequence[sourceCheckIndex];
            if (source == null)
            {
                sources.Remove(source);
                activeSources.Remove(source);
                pendingSources.Remove(source);
                trackedSources.Remove(source);
                sourceSequence.RemoveAt(sourceCheckIndex);
                continue;
            }

            sourceCheckIndex++;
            if (source.isPlaying)
            {
                activeSources.Add(source);
                pendingSources.Remove(source);
            }
        }

        // Pending sources are promoted once playing and dropped if destroyed or no longer
        // eligible; the rest stay pending for later passes.
        sourcesToRemove.Clear();
        foreach (AudioSource source in pendingSources)
        {
            if (source == null)
            {
                sourcesToRemove.Add(source);
                continue;
            }
            if (!sources.Contains(source))
            {
                sourcesToRemove.Add(source);
                continue;
            }
            if (source.isPlaying)
            {
                activeSources.Add(source);
                sourcesToRemove.Add(source);
            }
        }
        for (int i = 0; i < sourcesToRemove.Count; i++)
        {
            pendingSources.Remove(sourcesToRemove[i]);
        }

        // glitchStrength eases toward the target by effectMoveSpeed * processInterval per pass.
        // With effectMoveSpeed 0.5, processInterval 0.2 and a target of 1, it goes 0, 0.1, 0.19,
        // 0.271, closing a tenth of the remaining gap each time.
        float effectProgress = Utils.Utility.InstabilityProgress(instabilityLevel, startsAtInstability, fullAtInstability);
        glitchStrength = Mathf.Lerp(glitchStrength, effectProgress, effectMoveSpeed * processInterval);
        // At near-zero strength affected sources and walkie voices get their originals back, but
        // activeSources and the threshold flag are kept so glitching resumes as strength rises.
        if (glitchStrength <= 0.01f)
        {
            RestoreAffectedSources();
            RestoreWalkieVoices();
            return;
        }

        sourcesToRemove.Clear();
        // Perlin noise at Time.time * 3 along x, with each source's instance ID times 0.01 along
        // y, gives every source its own slowly varying pulse of roughly 0 to 1.
        float pulseTime = Time.time * 3f;
        foreach (AudioSource source in activeSources)
        {
            if (source == null)
            {
                sourcesToRemove.Add(source);
                continue;
            }
            // A stopped source is restored without destroying added filters, so its
            // TrackedAudioSource and components are reused if it plays again.
            if (!source.isPlaying)
            {
                if (trackedSources.TryGetValue(source, out TrackedAudioSource stoppedTrackedSource) && stoppedTrackedSource.IsAffected)
                {
                    RestoreTrackedSource(source, stoppedTrackedSource, false);
                    stoppedTrackedSource.IsAffected = false;
                }
                sourcesToRemove.Add(source);
                continue;
            }

            // The blacklist is rechecked only when a source is about to become affected, so a name
            // or path change since it was added is caught here; a blacklisted source leaves every
            // collection and loses filters this class added.
            if (!trackedSources.TryGetValue(source, out TrackedAudioSource trackedSource) || !trackedSource.IsAffected)
            {
                if (IsSourceBlacklisted(source))
                {
                    if (trackedSource != null)
                    {
                        DestroyAddedFilters(trackedSource);
                    }
                    sourcesToRemove.Add(source);
                    sources.Remove(source);
                    sourceSequence.Remove(source);
                    pendingSources.Remove(source);
                    trackedSources.Remove(source);
                    continue;
                }
                // PrepareAudioSource captures originals and sets IsAffected before the first
                // write.
                trackedSource = PrepareAudioSource(source);
            }

            WriteAudioGlitch(source, trackedSource, Mathf.PerlinNoise(pulseTime, source.GetInstanceID() * 0.01f));
        }
        // Deferred removals: each buffered source leaves activeSources, and destroyed ones are
        // also purged from the other collections.
        for (int i = 0; i < sourcesToRemove.Count; i++)
        {
            AudioSource source = sourcesToRemove[i];
            activeSources.Remove(source);
            if (source == null)
            {
                sources.Remove(source);
                pendingSources.Remove(source);
                trackedSources.Remove(source);
                sourceSequence.Remove(source);
            }
        }

        // Walkie voices are updated only on passes that reach this point, above the threshold with
        // strength over 0.01.
        UpdateWalkieVoices(pulseTime);
    }

    /// <summary>
    /// Adds sources of an enemy spawned after the scan; before the scan, or for a LocustEnemyBase,
    /// it does nothing.
    /// </summary>
    internal void TrackEnemyAudioSources(EnemyAI enemy)
    {
        if (!initialSourceScanComplete || enemy is Enemies.LocustEnemyBase)
        {
            return;
        }

        int sourceCount = AddAudioSources(enemy.gameObject);
        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} enemy audio sources");
        }
    }

    /// <summary>
    /// Ignored unless pitching is active and the source is already eligible. If isPlaying is not
    /// yet true, the source waits in pendingSources until a later pass sees it playing.
    /// </summary>
    internal void AudioPlaybackStarted(AudioSource audioSource)
    {
        if (!initialSourceScanComplete || !pitchingThresholdActive || audioSource == null || !sources.Contains(audioSource))
        {
            return;
        }
        if (audioSource.isPlaying)
        {
            activeSources.Add(audioSource);
            pendingSources.Remove(audioSource);
        }
        else
        {
            pendingSources.Add(audioSource);
        }
    }

    /// <summary>
    /// Restores a stopped source at once instead of waiting for the next pass, keeping its added
    /// filters and tracking entry for reuse; this runs even while pitching is inactive.
    /// </summary>
    internal void AudioPlaybackStopped(AudioSource audioSource)
    {
        if (!initialSourceScanComplete || audioSource == null)
        {
            return;
        }

        activeSources.Remove(audioSource);
        pendingSources.Remove(audioSource);
        if (trackedSources.TryGetValue(audioSource, out TrackedAudioSource trackedSource) && trackedSource.IsAffected)
        {
            RestoreTrackedSource(audioSource, trackedSource, false);
            trackedSource.IsAffected = false;
        }
    }

    /// <summary>
    /// Adds sources of an item appearing after the scan; before the scan it does nothing, since
    /// StartAudioPitching scans the items passed to it.
    /// </summary>
    internal void TrackItemAudioSources(GrabbableObject item)
    {
        if (!initialSourceScanComplete)
        {
            return;
        }

        int sourceCount = AddAudioSources(item.gameObject);
        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} grabbable audio sources");
        }
    }

    /// <summary>
    /// Events under a player or LocustEnemyBase are never registered. Others are registered even
    /// before the scan so StartAudioPitching includes them, and only their audioToPlay and
    /// audioToPlayB sources are added, not their whole hierarchy.
    /// </summary>
    internal void TrackAnimationAudioSources(PlayAudioAnimationEvent animationAudioEvent)
    {
        if (animationAudioEvent.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>(true) != null || animationAudioEvent.GetComponentInParent<Enemies.LocustEnemyBase>(true) != null)
        {
            return;
        }

        animationAudioEvents.Add(animationAudioEvent);
        if (!initialSourceScanComplete)
        {
            return;
        }

        int sourceCount = AddAnimationAudioSources(animationAudioEvent);
        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} animation event audio sources");
        }
    }

    /// <summary>
    /// Any non-negative ID is registered even before the scan so later scans and
    /// AddShipUnlockableAudioSources can find it; its sources are added now only after the scan and
    /// when the unlockable is not in storage.
    /// </summary>
    internal void RegisterShipUnlockable(AutoParentToShip shipUnlockable)
    {
        if (shipUnlockable == null || shipUnlockable.unlockableID < 0)
        {
            return;
        }

        shipUnlockables.Add(shipUnlockable);
        if (!initialSourceScanComplete || StartOfRound.Instance == null)
        {
            return;
        }

        int unlockableID = shipUnlockable.unlockableID;
        if (unlockableID >= StartOfRound.Instance.unlockablesList.unlockables.Count
            || StartOfRound.Instance.unlockablesList.unlockables[unlockableID].inStorage)
        {
            return;
        }

        int sourceCount = AddAudioSources(shipUnlockable.gameObject);
        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} unlockable audio sources");
        }
    }

    /// <summary>
    /// Adds sources for every registered unlockable carrying this ID; an out-of-range or stored ID,
    /// or a call before the scan, does nothing.
    /// </summary>
    internal void AddShipUnlockableAudioSources(int unlockableID)
    {
        if (!initialSourceScanComplete || StartOfRound.Instance == null || unlockableID < 0 || unlockableID >= StartOfRound.Instance.unlockablesList.unlockables.Count
            || StartOfRound.Instance.unlockablesList.unlockables[unlockableID].inStorage)
        {
            return;
        }

        int sourceCount = 0;
        foreach (AutoParentToShip shipUnlockable in shipUnlockables)
        {
            if (shipUnlockable != null && shipUnlockable.unlockableID == unlockableID)
            {
                sourceCount += AddAudioSources(shipUnlockable.gameObject);
            }
        }

        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} unlockable audio sources");
        }
    }

    /// <summary>
    /// Vehicles are registered even before the scan; after it, sources are added at once without
    /// the isActiveAndEnabled test that StartAudioPitching applies.
    /// </summary>
    internal void TrackVehicleAudioSources(VehicleController vehicle)
    {
        if (vehicle == null)
        {
            return;
        }

        vehicles.Add(vehicle);
        if (!initialSourceScanComplete)
        {
            return;
        }

        int sourceCount = AddAudioSources(vehicle.gameObject);
        if (sourceCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching added {sourceCount} vehicle audio sources");
        }
    }

    /// <summary>
    /// Drops every source under root, inactive children included, from all collections. Affected
    /// sources get originals restored and added filters destroyed, tracked unaffected ones only
    /// lose added filters, and the return value counts those that were in sources.
    /// </summary>
    internal int RemoveAudioSources(GameObject root)
    {
        if (!initialSourceScanComplete || root == null)
        {
            return 0;
        }

        AudioSource[] childSources = root.GetComponentsInChildren<AudioSource>(true);
        int removedCount = 0;
        for (int i = 0; i < childSources.Length; i++)
        {
            AudioSource childSource = childSources[i];
            if (sources.Remove(childSource))
            {
                removedCount++;
            }
            sourceSequence.Remove(childSource);
            activeSources.Remove(childSource);
            pendingSources.Remove(childSource);
            if (trackedSources.TryGetValue(childSource, out TrackedAudioSource trackedSource))
            {
                if (trackedSource.IsAffected)
                {
                    RestoreTrackedSource(childSource, trackedSource);
                }
                else
                {
                    DestroyAddedFilters(trackedSource);
                }
                trackedSources.Remove(childSource);
            }
            sourcesToRemove.Remove(childSource);
        }

        return removedCount;
    }

    /// <summary>
    /// Same removal as RemoveAudioSources for an enemy's hierarchy, logging the count instead of
    /// returning it and running regardless of initialSourceScanComplete.
    /// </summary>
    internal void RemoveEnemyAudioSources(EnemyAI enemy)
    {
        AudioSource[] childSources = enemy.GetComponentsInChildren<AudioSource>(true);
        int removedCount = 0;
        for (int i = 0; i < childSources.Length; i++)
        {
            if (sources.Remove(childSources[i]))
            {
                removedCount++;
            }
            sourceSequence.Remove(childSources[i]);
            activeSources.Remove(childSources[i]);
            pendingSources.Remove(childSources[i]);
            if (trackedSources.TryGetValue(childSources[i], out TrackedAudioSource trackedSource))
            {
                if (trackedSource.IsAffected)
                {
                    RestoreTrackedSource(childSources[i], trackedSource);
                }
                else
                {
                    DestroyAddedFilters(trackedSource);
                }
            }
            trackedSources.Remove(childSources[i]);
            sourcesToRemove.Remove(childSources[i]);
        }

        if (removedCount > 0)
        {
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching removed {removedCount} enemy audio sources");
        }
    }

    /// <summary>
    /// Collects AudioSources under root, inactive objects included, and returns how many AddSource
    /// accepted; a null root returns 0.
    /// </summary>
    private int AddAudioSources(GameObject root)
    {
        if (root == null)
        {
            return 0;
        }

        AudioSource[] childSources = root.GetComponentsInChildren<AudioSource>(true);
        int addedCount = 0;
        for (int i = 0; i < childSources.Length; i++)
        {
            if (AddSource(childSources[i]))
            {
                addedCount++;
            }
        }

        return addedCount;
    }

    /// <summary>
    /// Either reference may be null, in which case AddSource rejects it and it is not counted.
    /// </summary>
    private int AddAnimationAudioSources(PlayAudioAnimationEvent animationAudioEvent)
    {
        int addedCount = 0;
        if (AddSource(animationAudioEvent.audioToPlay))
        {
            addedCount++;
        }
        if (AddSource(animationAudioEvent.audioToPlayB))
        {
            addedCount++;
        }

        return addedCount;
    }

    /// <summary>
    /// Eligibility filter shared by every add path: null sources, sources whose GameObject's scene
    /// is not valid, blacklisted sources and already-known sources are rejected. A source added
    /// while pitching is active and already playing joins activeSources at once.
    /// </summary>
    private bool AddSource(AudioSource? audioSource)
    {
        if (audioSource == null)
        {
            return false;
        }
        if (!audioSource.gameObject.scene.IsValid())
        {
            return false;
        }
        if (IsSourceBlacklisted(audioSource))
        {
            return false;
        }
        if (!sources.Add(audioSource))
        {
            return false;
        }

        sourceSequence.Add(audioSource);
        if (pitchingThresholdActive && audioSource.isPlaying)
        {
            activeSources.Add(audioSource);
        }
        return true;
    }

    /// <summary>
    /// Mark-and-sweep over walkie voices: each tracked voice is marked inactive, voices that
    /// qualify this pass are marked active and pitched, and those left inactive are restored and
    /// dropped.
    /// </summary>
    private void UpdateWalkieVoices(float pulseTime)
    {
        foreach (TrackedWalkieVoice trackedVoice in trackedWalkieVoices.Values)
        {
            trackedVoice.IsActive = false;
        }

        if (StartOfRound.Instance != null && SoundManager.Instance != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            SoundManager soundManager = SoundManager.Instance;
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            GameNetcodeStuff.PlayerControllerB observedPlayer = localPlayer;
            if (localPlayer.isPlayerDead && localPlayer.spectatedPlayerScript != null) // Act in spectator scenario.
            {
                observedPlayer = localPlayer.spectatedPlayerScript;
            }

            for (int i = 0; i < startOfRound.allPlayerScripts.Length; i++)
            {
                GameNetcodeStuff.PlayerControllerB player = startOfRound.allPlayerScripts[i];
                // A voice qualifies only for another living, controlled player talking into a
                // walkie whose voice source is playing, while the observed player holds a walkie;
                // the local player's own voice is never altered.
                if (player == null || player == localPlayer || player.isPlayerDead || !player.isPlayerControlled || !player.speakingToWalkieTalkie || !observedPlayer.holdingWalkieTalkie || player.currentVoiceChatAudioSource == null || !player.currentVoiceChatAudioSource.isPlaying)
                {
                    continue;
                }

                // The client ID indexes SoundManager's per-player arrays, so it must be in range
                // of all three.
                int playerIndex = (int)player.playerClientId;
                if (playerIndex < 0 || playerIndex >= soundManager.playerVoicePitchTargets.Length || playerIndex >= soundManager.playerVoicePitches.Length || playerIndex >= soundManager.pitchFilterNames.Length)
                {
                    continue;
                }

                // Originals are captured once, when the voice first qualifies: both pitch arrays
                // and the diagetic mixer parameter named in pitchFilterNames; if that mixer value
                // cannot be read, the voice is skipped this pass.
                if (!trackedWalkieVoices.TryGetValue(playerIndex, out TrackedWalkieVoice trackedVoice))
                {
                    if (!soundManager.diageticMixer.GetFloat(soundManager.pitchFilterNames[playerIndex], out float originalMixerPitch))
                    {
                        continue;
                    }

                    // Seeding from the voice source's instance ID makes each voice's random
                    // sequence repeatable for that source.
                    uint walkieRandomState = BuildRandomState(player.currentVoiceChatAudioSource.GetInstanceID());
                    trackedVoice = new TrackedWalkieVoice
                    {
                        OriginalPitchTarget = soundManager.playerVoicePitchTargets[playerIndex],
                        OriginalPitch = soundManager.playerVoicePitches[playerIndex],
                        OriginalMixerPitch = originalMixerPitch,
                        RetargetSeconds = RandomRange(ref walkieRandomState, minimumRetargetSeconds, maximumRetargetSeconds),
                        RandomState = walkieRandomState
                    };
                    trackedWalkieVoices.Add(playerIndex, trackedVoice);
                }

                trackedVoice.IsActive = true;
                float walkiePulse = Mathf.PerlinNoise(pulseTime, player.currentVoiceChatAudioSource.GetInstanceID() * 0.01f);
                // Same strength, retarget and smoothing scheme as WriteAudioGlitch, written to the
                // two pitch arrays and through SetPlayerPitch instead of to an AudioSource.
                float walkieStrength = Clamp01(glitchStrength * Lerp(0.65f, 1.1f, walkiePulse));
                trackedVoice.RetargetSeconds -= processInterval;
                if (trackedVoice.RetargetSeconds <= 0f)
                {
                    float walkiePitchShift = maximumPitchOffset * walkieStrength;
                    trackedVoice.WantedPitchOffset = RandomRange(ref trackedVoice.RandomState, -walkiePitchShift, walkiePitchShift);
                    trackedVoice.RetargetSeconds = RandomRange(ref trackedVoice.RandomState, minimumRetargetSeconds, maximumRetargetSeconds);
                }
                trackedVoice.CurrentPitchOffset = Lerp(trackedVoice.CurrentPitchOffset, trackedVoice.WantedPitchOffset, pitchMoveSpeed * processInterval);
                soundManager.playerVoicePitchTargets[playerIndex] = Clamp(trackedVoice.OriginalPitchTarget + trackedVoice.CurrentPitchOffset, minimumPitch, maximumPitch);
                soundManager.playerVoicePitches[playerIndex] = Clamp(trackedVoice.OriginalPitch + trackedVoice.CurrentPitchOffset, minimumPitch, maximumPitch);
                float mixerPitch = Clamp(trackedVoice.OriginalMixerPitch + trackedVoice.CurrentPitchOffset, minimumPitch, maximumPitch);
                soundManager.SetPlayerPitch(mixerPitch, playerIndex);
            }
        }

        // Voices that did not qualify this pass get their captured originals back; removal is
        // buffered because the dictionary is being enumerated.
        walkieVoicesToRemove.Clear();
        foreach (KeyValuePair<int, TrackedWalkieVoice> trackedWalkieVoice in trackedWalkieVoices)
        {
            if (!trackedWalkieVoice.Value.IsActive)
            {
                walkieVoicesToRemove.Add(trackedWalkieVoice.Key);
            }
        }

        for (int i = 0; i < walkieVoicesToRemove.Count; i++)
        {
            int playerIndex = walkieVoicesToRemove[i];
            RestoreWalkieVoice(playerIndex, trackedWalkieVoices[playerIndex]);
            trackedWalkieVoices.Remove(playerIndex);
        }

        // Logs only when the tracked count changes.
        if (activeWalkieVoiceCount != trackedWalkieVoices.Count)
        {
            activeWalkieVoiceCount = trackedWalkieVoices.Count;
            TemporalStormWeather.Utils.Log.Debug($"Audio pitching has {activeWalkieVoiceCount} active walkie voice channels");
        }
    }

    /// <summary>
    /// Restores and forgets every tracked voice, for when the effect turns off or everything is
    /// undone.
    /// </summary>
    private void RestoreWalkieVoices()
    {
        foreach (KeyValuePair<int, TrackedWalkieVoice> trackedWalkieVoice in trackedWalkieVoices)
        {
            RestoreWalkieVoice(trackedWalkieVoice.Key, trackedWalkieVoice.Value);
        }
        trackedWalkieVoices.Clear();
        walkieVoicesToRemove.Clear();
        if (activeWalkieVoiceCount > 0)
        {
            activeWalkieVoiceCount = 0;
            TemporalStormWeather.Utils.Log.Debug("Audio pitching has 0 active walkie voice channels");
        }
    }

    /// <summary>
    /// Writes the captured originals back; it skips when SoundManager is gone or the index is
    /// outside either pitch array, and both callers still drop the entry afterwards.
    /// </summary>
    private static void RestoreWalkieVoice(int playerIndex, TrackedWalkieVoice trackedVoice)
    {
        if (SoundManager.Instance == null || playerIndex < 0 || playerIndex >= SoundManager.Instance.playerVoicePitchTargets.Length || playerIndex >= SoundManager.Instance.playerVoicePitches.Length)
        {
            return;
        }

        SoundManager.Instance.playerVoicePitchTargets[playerIndex] = trackedVoice.OriginalPitchTarget;
        SoundManager.Instance.playerVoicePitches[playerIndex] = trackedVoice.OriginalPitch;
        SoundManager.Instance.SetPlayerPitch(trackedVoice.OriginalMixerPitch, playerIndex);
    }

    /// <summary>
    /// A known entry re-captures originals, since settings may have changed while it was
    /// unaffected, and restarts its offsets from zero. A new entry reuses each existing filter
    /// component or adds a disabled one, so nothing changes audibly until WriteAudioGlitch enables
    /// them; the Added flags mark which components this class created.
    /// </summary>
    private TrackedAudioSource PrepareAudioSource(AudioSource audioSource)
    {
        if (trackedSources.TryGetValue(audioSource, out TrackedAudioSource trackedSource))
        {
            CaptureOriginalSettings(audioSource, trackedSource);
            trackedSource.CurrentPitchOffset = 0f;
            trackedSource.WantedPitchOffset = 0f;
            trackedSource.RetargetSeconds = RandomRange(ref trackedSource.RandomState, minimumRetargetSeconds, maximumRetargetSeconds);
            trackedSource.IsAffected = true;
            return trackedSource;
        }

        // Seed derived from the instance ID, so the first retarget delay is the same for a given
        // source object.
        uint randomState = BuildRandomState(audioSource.GetInstanceID());
        trackedSource = new TrackedAudioSource
        {
            CurrentPitchOffset = 0f,
            WantedPitchOffset = 0f,
            RetargetSeconds = RandomRange(ref randomState, minimumRetargetSeconds, maximumRetargetSeconds),
            DistortionFilter = audioSource.GetComponent<AudioDistortionFilter>(),
            RandomState = randomState,
            IsAffected = true
        };
        trackedSource.AddedDistortionFilter = trackedSource.DistortionFilter == null;
        if (trackedSource.AddedDistortionFilter)
        {
            trackedSource.DistortionFilter = audioSource.gameObject.AddComponent<AudioDistortionFilter>();
            trackedSource.DistortionFilter.enabled = false;
        }

        trackedSource.ChorusFilter = audioSource.GetComponent<AudioChorusFilter>();
        trackedSource.AddedChorusFilter = trackedSource.ChorusFilter == null;
        if (trackedSource.AddedChorusFilter)
        {
            trackedSource.ChorusFilter = audioSource.gameObject.AddComponent<AudioChorusFilter>();
            trackedSource.ChorusFilter.enabled = false;
        }

        trackedSource.LowPassFilter = audioSource.GetComponent<AudioLowPassFilter>();
        trackedSource.AddedLowPassFilter = trackedSource.LowPassFilter == null;
        if (trackedSource.AddedLowPassFilter)
        {
            trackedSource.LowPassFilter = audioSource.gameObject.AddComponent<AudioLowPassFilter>();
            trackedSource.LowPassFilter.enabled = false;
        }

        trackedSource.HighPassFilter = audioSource.GetComponent<AudioHighPassFilter>();
        trackedSource.AddedHighPassFilter = trackedSource.HighPassFilter == null;
        if (trackedSource.AddedHighPassFilter)
        {
            trackedSource.HighPassFilter = audioSource.gameObject.AddComponent<AudioHighPassFilter>();
            trackedSource.HighPassFilter.enabled = false;
        }

        // Capture runs only after all four filters exist, because CaptureOriginalSettings reads
        // each of them.
        CaptureOriginalSettings(audioSource, trackedSource);
        trackedSources.Add(audioSource, trackedSource);
        return trackedSource;
    }

    /// <summary>
    /// Snapshot of pitch and every enabled flag and parameter that WriteAudioGlitch changes;
    /// RestoreTrackedSource writes the same fields back.
    /// </summary>
    private static void CaptureOriginalSettings(AudioSource audioSource, TrackedAudioSource trackedSource)
    {
        trackedSource.OriginalPitch = audioSource.pitch;
        trackedSource.OriginalDistortionEnabled = trackedSource.DistortionFilter.enabled;
        trackedSource.OriginalDistortionLevel = trackedSource.DistortionFilter.distortionLevel;
        trackedSource.OriginalChorusEnabled = trackedSource.ChorusFilter.enabled;
        trackedSource.OriginalChorusDepth = trackedSource.ChorusFilter.depth;
        trackedSource.OriginalChorusRate = trackedSource.ChorusFilter.rate;
        trackedSource.OriginalChorusDelay = trackedSource.ChorusFilter.delay;
        trackedSource.OriginalChorusDryMix = trackedSource.ChorusFilter.dryMix;
        trackedSource.OriginalChorusWetMix1 = trackedSource.ChorusFilter.wetMix1;
        trackedSource.OriginalChorusWetMix2 = trackedSource.ChorusFilter.wetMix2;
        trackedSource.OriginalChorusWetMix3 = trackedSource.ChorusFilter.wetMix3;
        trackedSource.OriginalLowPassEnabled = trackedSource.LowPassFilter.enabled;
        trackedSource.OriginalLowPassFrequency = trackedSource.LowPassFilter.cutoffFrequency;
        trackedSource.OriginalLowPassResonance = trackedSource.LowPassFilter.lowpassResonanceQ;
        trackedSource.OriginalHighPassEnabled = trackedSource.HighPassFilter.enabled;
        trackedSource.OriginalHighPassFrequency = trackedSource.HighPassFilter.cutoffFrequency;
        trackedSource.OriginalHighPassResonance = trackedSource.HighPassFilter.highpassResonanceQ;
    }

    /// <summary>
    /// Three tests in order: membership in the assigned blacklist, exact match of the source's
    /// GameObject name, then a case-sensitive substring match on the full path from the scene root
    /// down, such as "Root/Child/Source".
    /// </summary>
    private bool IsSourceBlacklisted(AudioSource audioSource)
    {
        if (assignedBlacklistedSources.Contains(audioSource))
        {
            return true;
        }

        for (int i = 0; i < exactSourceNames.Length; i++)
        {
            if (audioSource.name == exactSourceNames[i])
            {
                return true;
            }
        }

        // Each ancestor's name is prepended while walking upward, so the finished path reads root
        // first.
        string sourcePath = audioSource.transform.name;
        Transform? parent = audioSource.transform.parent;
        while (parent != null)
        {
            sourcePath = parent.name + "/" + sourcePath;
            parent = parent.parent;
        }

        for (int i = 0; i < hierarchyPathContains.Length; i++)
        {
            if (sourcePath.Contains(hierarchyPathContains[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strength is glitchStrength scaled by 0.65 to 1.1 from the pulse, then clamped to 1: with
    /// glitchStrength 0.8 and pulse 0.5 it is 0.8 * 0.875 = 0.7. When the countdown expires a new
    /// pitch target within plus or minus maximumPitchOffset * strength is drawn, and the applied
    /// offset eases toward it.
    /// </summary>
    private void WriteAudioGlitch(AudioSource audioSource, TrackedAudioSource trackedSource, float pulse)
    {
        float sourceStrength = Clamp01(glitchStrength * Lerp(0.65f, 1.1f, pulse));
        // The countdown drops by processInterval because this runs once per pass.
        trackedSource.RetargetSeconds -= processInterval;
        if (trackedSource.RetargetSeconds <= 0f)
        {
            float pitchShift = maximumPitchOffset * sourceStrength;
            trackedSource.WantedPitchOffset = RandomRange(ref trackedSource.RandomState, -pitchShift, pitchShift);
            trackedSource.RetargetSeconds = RandomRange(ref trackedSource.RandomState, minimumRetargetSeconds, maximumRetargetSeconds);
        }
        trackedSource.CurrentPitchOffset = Lerp(trackedSource.CurrentPitchOffset, trackedSource.WantedPitchOffset, pitchMoveSpeed * processInterval);
        // Pitch is the captured original plus the smoothed offset, clamped to the configured
        // range, so offsets do not build up across passes.
        audioSource.pitch = Clamp(trackedSource.OriginalPitch + trackedSource.CurrentPitchOffset, minimumPitch, maximumPitch);

        // Filters are forced on each pass. Chorus wet levels halve across the three taps: with
        // maximumChorusWetMix 0.5 and strength 0.8, dry is 0.6 and the wet mixes are 0.4, 0.2 and
        // 0.1.
        trackedSource.DistortionFilter.enabled = true;
        trackedSource.DistortionFilter.distortionLevel = maximumDistortion * sourceStrength;

        trackedSource.ChorusFilter.enabled = true;
        trackedSource.ChorusFilter.depth = maximumChorusDepth * sourceStrength;
        trackedSource.ChorusFilter.rate = Lerp(minimumChorusRate, maximumChorusRate, pulse);
        trackedSource.ChorusFilter.delay = chorusDelay;
        trackedSource.ChorusFilter.dryMix = 1f - maximumChorusWetMix * sourceStrength;
        trackedSource.ChorusFilter.wetMix1 = maximumChorusWetMix * sourceStrength;
        trackedSource.ChorusFilter.wetMix2 = maximumChorusWetMix * 0.5f * sourceStrength;
        trackedSource.ChorusFilter.wetMix3 = maximumChorusWetMix * 0.25f * sourceStrength;

        // Cutoffs move from the stable toward the unstable frequency as strength rises, and
        // resonance rises from 1 to 1.25 for low-pass and to 1.15 for high-pass.
        trackedSource.LowPassFilter.enabled = true;
        trackedSource.LowPassFilter.cutoffFrequency = Lerp(stableLowPassFrequency, unstableLowPassFrequency, sourceStrength);
        trackedSource.LowPassFilter.lowpassResonanceQ = Lerp(1f, 1.25f, sourceStrength);

        trackedSource.HighPassFilter.enabled = true;
        trackedSource.HighPassFilter.cutoffFrequency = Lerp(stableHighPassFrequency, unstableHighPassFrequency, sourceStrength);
        trackedSource.HighPassFilter.highpassResonanceQ = Lerp(1f, 1.15f, sourceStrength);
    }

    /// <summary>
    /// Writes the captured originals back, or does nothing if the source is destroyed. Added
    /// filters are destroyed only when destroyAddedFilters is true; otherwise they stay with their
    /// captured values, which leaves filters created by PrepareAudioSource disabled.
    /// </summary>
    private void RestoreTrackedSource(AudioSource audioSource, TrackedAudioSource trackedSource, bool destroyAddedFilters = true)
    {
        if (audioSource == null)
        {
            return;
        }

        audioSource.pitch = trackedSource.OriginalPitch;
        trackedSource.DistortionFilter.distortionLevel = trackedSource.OriginalDistortionLevel;
        trackedSource.DistortionFilter.enabled = trackedSource.OriginalDistortionEnabled;
        trackedSource.ChorusFilter.depth = trackedSource.OriginalChorusDepth;
        trackedSource.ChorusFilter.rate = trackedSource.OriginalChorusRate;
        trackedSource.ChorusFilter.delay = trackedSource.OriginalChorusDelay;
        trackedSource.ChorusFilter.dryMix = trackedSource.OriginalChorusDryMix;
        trackedSource.ChorusFilter.wetMix1 = trackedSource.OriginalChorusWetMix1;
        trackedSource.ChorusFilter.wetMix2 = trackedSource.OriginalChorusWetMix2;
        trackedSource.ChorusFilter.wetMix3 = trackedSource.OriginalChorusWetMix3;
        trackedSource.ChorusFilter.enabled = trackedSource.OriginalChorusEnabled;
        trackedSource.LowPassFilter.cutoffFrequency = trackedSource.OriginalLowPassFrequency;
        trackedSource.LowPassFilter.lowpassResonanceQ = trackedSource.OriginalLowPassResonance;
        trackedSource.LowPassFilter.enabled = trackedSource.OriginalLowPassEnabled;
        trackedSource.HighPassFilter.cutoffFrequency = trackedSource.OriginalHighPassFrequency;
        trackedSource.HighPassFilter.highpassResonanceQ = trackedSource.OriginalHighPassResonance;
        trackedSource.HighPassFilter.enabled = trackedSource.OriginalHighPassEnabled;
        if (destroyAddedFilters)
        {
            DestroyAddedFilters(trackedSource);
        }
    }

    /// <summary>
    /// Restores each affected source while keeping tracking entries and added filters; destroyed
    /// sources are skipped inside RestoreTrackedSource but still have IsAffected cleared.
    /// </summary>
    private void RestoreAffectedSources()
    {
        foreach (KeyValuePair<AudioSource, TrackedAudioSource> trackedSource in trackedSources)
        {
            if (trackedSource.Value.IsAffected)
            {
                RestoreTrackedSource(trackedSource.Key, trackedSource.Value, false);
                trackedSource.Value.IsAffected = false;
            }
        }
    }

    /// <summary>
    /// Destroys only components this class created, leaving pre-existing filters in place; Unity's
    /// Object.Destroy takes effect after the current update.
    /// </summary>
    private static void DestroyAddedFilters(TrackedAudioSource trackedSource)
    {
        if (trackedSource.AddedDistortionFilter)
        {
            Object.Destroy(trackedSource.DistortionFilter);
        }
        if (trackedSource.AddedChorusFilter)
        {
            Object.Destroy(trackedSource.ChorusFilter);
        }
        if (trackedSource.AddedLowPassFilter)
        {
            Object.Destroy(trackedSource.LowPassFilter);
        }
        if (trackedSource.AddedHighPassFilter)
        {
            Object.Destroy(trackedSource.HighPassFilter);
        }
    }

    /// <summary>
    /// Mixes an instance ID with multiplies and an xor-shift into a nonzero seed. Zero is mapped to
    /// 1 because a zero state stays zero under NextRandom01's shift-and-xor steps.
    /// </summary>
    private static uint BuildRandomState(int sourceId)
    {
        // unchecked keeps a negative instance ID as its bit pattern.
        uint state = unchecked((uint)sourceId);
        state ^= 0x811C9DC5u;
        state *= 0x01000193u;
        state ^= state >> 16;
        state *= 0x85EBCA77u;
        return state == 0u ? 1u : state;
    }

    /// <summary>
    /// Maps the next value into the range from minimum up to but excluding maximum; Lerp clamps t,
    /// though NextRandom01 already stays below 1.
    /// </summary>
    private static float RandomRange(ref uint state, float minimum, float maximum)
    {
        return Lerp(minimum, maximum, NextRandom01(ref state));
    }

    /// <summary>
    /// Advances the state in place with three shift-and-xor steps, then keeps the low 24 bits and
    /// divides by 2^24, giving 0 up to but excluding 1; low bits of 8388608 give 0.5.
    /// </summary>
    private static float NextRandom01(ref uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return (state & 0x00FFFFFFu) / 16777216f;
    }

    /// <summary>
    /// A NaN value fails both comparisons and is returned unchanged.
    /// </summary>
    private static float Clamp(float value, float minimum, float maximum)
    {
        return value < minimum ? minimum : value > maximum ? maximum : value;
    }

    private static float Clamp01(float value)
    {
        return Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// t is clamped to 0 to 1, so a rate such as pitchMoveSpeed * processInterval above 1 lands on
    /// the target instead of overshooting it.
    /// </summary>
    private static float Lerp(float from, float to, float t)
    {
        return from + (to - from) * Clamp01(t);
    }

    /// <summary>
    /// With clearSources true, affected sources are restored, every added filter is destroyed and
    /// the source collections and pass state are emptied so the next StartAudioPitching starts
    /// fresh; with false, sources only get their originals back and all collections stay. Walkie
    /// voices are restored either way, while registered events, unlockables, vehicles and
    /// initialSourceScanComplete are kept.
    /// </summary>
    internal void RestoreTrackedSources(bool clearSources = true)
    {
        RestoreWalkieVoices();
        foreach (KeyValuePair<AudioSource, TrackedAudioSource> trackedSource in trackedSources)
        {
            // Destroyed sources are skipped; with clearSources their entries go in the Clear
            // below.
            if (trackedSource.Key == null)
            {
                continue;
            }

            if (trackedSource.Value.IsAffected)
            {
                RestoreTrackedSource(trackedSource.Key, trackedSource.Value, clearSources);
                trackedSource.Value.IsAffected = false;
            }
            else if (clearSources)
            {
                DestroyAddedFilters(trackedSource.Value);
            }
        }

        if (clearSources)
        {
            sources.Clear();
            sourceSequence.Clear();
            activeSources.Clear();
            pendingSources.Clear();
            trackedSources.Clear();
            assignedBlacklistedSources.Clear();
            processElapsedSeconds = 0f;
            sourceCheckIndex = 0;
            pitchingThresholdActive = false;
        }
        sourcesToRemove.Clear();
    }

    /// <summary>
    /// Per-source record: captured originals, the four filter components in use, which of them this
    /// class created, the random pitch walk, and IsAffected, which is true while glitch values are
    /// being written and the originals are held for restoring.
    /// </summary>
    private class TrackedAudioSource
    {
        public float OriginalPitch;
        public float CurrentPitchOffset;
        public float WantedPitchOffset;
        public float RetargetSeconds;
        public AudioDistortionFilter DistortionFilter = null!;
        public AudioChorusFilter ChorusFilter = null!;
        public AudioLowPassFilter LowPassFilter = null!;
        public AudioHighPassFilter HighPassFilter = null!;
        public bool AddedDistortionFilter;
        public bool AddedChorusFilter;
        public bool AddedLowPassFilter;
        public bool AddedHighPassFilter;
        public bool OriginalDistortionEnabled;
        public bool OriginalChorusEnabled;
        public bool OriginalLowPassEnabled;
        public bool OriginalHighPassEnabled;
        public float OriginalDistortionLevel;
        public float OriginalChorusDepth;
        public float OriginalChorusRate;
        public float OriginalChorusDelay;
        public float OriginalChorusDryMix;
        public float OriginalChorusWetMix1;
        public float OriginalChorusWetMix2;
        public float OriginalChorusWetMix3;
        public float OriginalLowPassFrequency;
        public float OriginalLowPassResonance;
        public float OriginalHighPassFrequency;
        public float OriginalHighPassResonance;
        public uint RandomState;
        public bool IsAffected;
    }

    /// <summary>
    /// Per-voice record of the three original pitch values and the same random pitch walk as
    /// sources; IsActive is the mark for the sweep in UpdateWalkieVoices.
    /// </summary>
    private class TrackedWalkieVoice
    {
        public float OriginalPitchTarget;
        public float OriginalPitch;
        public float OriginalMixerPitch;
        public float CurrentPitchOffset;
        public float WantedPitchOffset;
        public float RetargetSeconds;
        public uint RandomState;
        public bool IsActive;
    }
}
