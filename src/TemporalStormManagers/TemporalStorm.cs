/*
 * Runs a weather effect for as long as its component is enabled. Awake copies inspector assets and
 * fixed tuning values into shared helper states and child managers. OnEnable starts audio,
 * visuals, item effects, hazards and the sky entities for a round, and OnDisable or OnDestroy undo
 * this through StopWeather. New instability levels arrive through two nested receivers and the
 * child managers, which are registered with the instability API on server or client feeds and pass
 * each value on to the helpers. On the server, a coroutine builds rift placements, then picks
 * seeded ground spots for spatial tears and sends them in one RPC, then starts the rift director.
 * Update moves pitch, sky gears and particles every frame, and grows the roar shockwave while it
 * plays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dawn;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.TemporalStormManagers.RustLightning;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using AudioHelpers = TemporalStormWeather.TemporalStormManagers.Helpers.AudioHelpers;
using HazardHelpers = TemporalStormWeather.TemporalStormManagers.Helpers.HazardHelpers;
using ItemEffectHelpers = TemporalStormWeather.TemporalStormManagers.Helpers.ItemEffectHelpers;
using Utility = TemporalStormWeather.Utils.Utility;
using WarningHelpers = TemporalStormWeather.TemporalStormManagers.Helpers.WarningHelpers;

namespace TemporalStormWeather.TemporalStormManagers;

/// <summary>
/// MonoBehaviour whose enable and disable bracket one storm. Serialized fields under inspector
/// headers hold scene and asset references. Constants hold fixed tuning that is either pushed into
/// managers here or left internal for the rest of the assembly.
/// </summary>
class TemporalStorm : MonoBehaviour {
    /// <summary>
    /// Static flag shared by every instance. OnEnable sets it only after TemporalStormAssets.Load
    /// succeeds past the round check, and StopWeather clears it as its first step.
    /// </summary>
    internal static bool active = false;
    
    /// <summary>
    /// Set only once OnEnable gets past the RoundManager check. OnDisable tears down only when this
    /// is set, and clears it first so a repeated OnDisable does nothing.
    /// </summary>
    private bool weatherRunning = false;
    
    /// <summary>
    /// Copied into the static HazardLibrary in Awake. OnEnable reads its SpatialTearPrefab for the
    /// opening clip, and BuildSpatialTearLocations stops early when the library or the prefab is
    /// null.
    /// </summary>
    [Space]
    [Header("Assets")]
    [SerializeField]
    private TemporalStormHazardLibrary hazardLibrary;
    /// <summary>
    /// Handed to AudioHelpers.temporalStormLevelAmbience in Awake.
    /// </summary>
    [SerializeField]
    private TemporalStormAmbienceLibrary ambienceLibrary;
    /// <summary>
    /// Its clip is captured in OnEnable only when the stinger config option is on. The clip joins
    /// the loaded storm clip set and plays once the background audio sources report ready.
    /// </summary>
    [Tooltip("Audio source that plays the Temporal Storm landing stinger")]
    [SerializeField]
    private AudioSource landingStingerSource;
    
    /// <summary>
    /// The four loop settings below are passed together to AudioHelpers.Initialise in Awake.
    /// </summary>
    [Space]
    [Header("Audio")]
    [Tooltip("Low instability background loop source and clip")]
    [SerializeField]
    private AudioLoopSettings lowInstability = new();
    [Tooltip("Medium instability background loop source and clip")]
    [SerializeField]
    private AudioLoopSettings mediumInstability = new();
    [Tooltip("High instability background loop source and clip")]
    [SerializeField]
    private AudioLoopSettings highInstability = new();
    [Tooltip("Extreme instability background loop source and clip")]
    [SerializeField]
    private AudioLoopSettings extremeInstability = new();
    /// <summary>
    /// Three ascending thresholds: 25, 55 and 90. The three warning tiers further down enter at the
    /// same three levels.
    /// </summary>
    internal const float AudioVolumeIncreaseStartInstability = 25f;
    internal const float AudioMediumLoopStartInstability = 55f;
    internal const float AudioMaximumVolumeInstability = 90f;
    
    /// <summary>
    /// Sources listed here go to AudioHelpers.ConfigurePitch in Awake.
    /// </summary>
    [Space]
    [Header("Pitch")]
    [SerializeField]
    private PitchBlacklist pitchBlacklist = new();
    /// <summary>
    /// Six fixed source names kept beside the inspector blacklist above.
    /// </summary>
    internal static readonly string[] PitchExactSourceNames = [
        "RiftIdle",
        "MadnessGearAudio",
        "TemporalGearAudio",
        "ThunderlordRoarLightning",
        "SpatialTear",
        "EdisonLightbulbLight"
    ];
    /// <summary>
    /// A hierarchy path fragment kept beside the exact names above.
    /// </summary>
    internal static readonly string[] PitchHierarchyPathContains = [
        "QuickMenu/ConfigMenuManager(Clone)/AudioManager"
    ];
    /// <summary>
    /// The pitch band spans ten points, from 90 to 100. The offset is capped at 0.35, and the final
    /// pitch has a range of 0.1 to 3.
    /// </summary>
    internal const float PitchStartsAtInstability = 90f;
    internal const float PitchFullAtInstability = 100f;
    internal const float PitchMaximumOffset = 0.35f;
    internal const float PitchMoveSpeed = 12f;
    /// <summary>
    /// Retarget intervals lie between 0.12 and 0.32 seconds.
    /// </summary>
    internal const float PitchMinimumRetargetSeconds = 0.12f;
    internal const float PitchMaximumRetargetSeconds = 0.32f;
    internal const float PitchMinimum = 0.1f;
    internal const float PitchMaximum = 3f;
    internal const float PitchMaximumDistortion = 0.035f;
    internal const float PitchMaximumChorusDepth = 0.08f;
    internal const float PitchMinimumChorusRate = 0.25f;
    internal const float PitchMaximumChorusRate = 1.35f;
    internal const float PitchChorusDelay = 9f;
    internal const float PitchMaximumChorusWetMix = 0.08f;
    /// <summary>
    /// The stable and unstable pairs close in from both ends. Low pass falls from 22000 to 12500,
    /// and high pass rises from 10 to 45.
    /// </summary>
    internal const float PitchStableLowPassFrequency = 22000f;
    internal const float PitchUnstableLowPassFrequency = 12500f;
    internal const float PitchStableHighPassFrequency = 10f;
    internal const float PitchUnstableHighPassFrequency = 45f;
    internal const float PitchProcessInterval = 0.03f;
    internal const float PitchEffectMoveSpeed = 5f;
    
    [Space]
    [Header("Visuals")]
    [SerializeField]
    private VisualSettings visuals = new();
    /// <summary>
    /// The volume weight pairs 0.15 at level 0 with 1 at level 90. Changes take 3 seconds.
    /// </summary>
    internal const float VisualVolumeStartLevel = 0f;
    internal const float VisualVolumeFullLevel = 90f;
    internal const float VisualVolumeStartWeight = 0.15f;
    internal const float VisualVolumeFullWeight = 1f;
    internal const float VisualVolumeTransitionSeconds = 3f;
    internal const bool DisableLevelFog = true;
    
    [Space]
    [Header("Entity Glitch")]
    [SerializeField]
    private EntityGlitchSettings entityGlitch = new();
    /// <summary>
    /// The glitch band runs from 70 to 100, with strength and flicker capped at 1.
    /// </summary>
    internal const float EntityGlitchStartInstability = 70f;
    internal const float EntityGlitchFullInstability = 100f;
    internal const float EntityGlitchMaximumStrength = 1f;
    internal const float EntityGlitchFlicker = 1f;
    
    [Space]
    [Header("Rust Decals")]
    [SerializeField]
    private RustDecalSettings rustDecals = new();
    /// <summary>
    /// Decals run from 65 to 90 instability, with an angle fade between 55 and 75 degrees and
    /// coverage capped at 0.2. The two strings are material property names.
    /// </summary>
    internal const float RustDecalStartInstability = 65f;
    internal const float RustDecalFullInstability = 90f;
    internal const float RustDecalStartAngle = 55f;
    internal const float RustDecalEndAngle = 75f;
    internal const float RustDecalMaximumCoverage = 0.2f;
    internal const string RustDecalVisibilityPropertyName = "_Visibility";
    internal const string RustDecalMaximumCoveragePropertyName = "_MaxCoverage";
    
    [Space]
    [Header("Warnings")]
    [SerializeField]
    private WarningSettings warnings = new();
    /// <summary>
    /// A 28 second envelope with a 10 second fade. EnvelopeSettings below uses the same two numbers
    /// as its defaults.
    /// </summary>
    internal const float WarningEnvelopeDurationSeconds = 28f;
    internal const float WarningEnvelopeFadeSeconds = 10f;
    /// <summary>
    /// Three tiers enter at 25, 55 and 90. Bell counts rise 1, 2, 3. Bass pulses are off for the
    /// approaching tier (count 0), then 2 and 3.
    /// </summary>
    internal const float ApproachingWarningEnterLevel = 25f;
    internal const float ApproachingWarningVolume = 1f;
    internal const float ApproachingWarningVolumeWeight = 0.35f;
    internal const float ApproachingWarningShakeMagnitude = 0.03f;
    internal const bool ApproachingWarningBellTolls = true;
    internal const int ApproachingWarningBellCount = 1;
    internal const bool ApproachingWarningBassPulses = false;
    internal const int ApproachingWarningBassCount = 0;
    internal const float ImminentWarningEnterLevel = 55f;
    internal const float ImminentWarningVolume = 0.7f;
    internal const float ImminentWarningVolumeWeight = 0.6f;
    internal const float ImminentWarningShakeMagnitude = 0.06f;
    internal const bool ImminentWarningBellTolls = true;
    internal const int ImminentWarningBellCount = 2;
    internal const bool ImminentWarningBassPulses = true;
    internal const int ImminentWarningBassCount = 2;
    internal const float LowStabilityWarningEnterLevel = 90f;
    internal const float LowStabilityWarningVolume = 0.9f;
    internal const float LowStabilityWarningVolumeWeight = 0.9f;
    internal const float LowStabilityWarningShakeMagnitude = 0.1f;
    internal const bool LowStabilityWarningBellTolls = true;
    internal const int LowStabilityWarningBellCount = 3;
    internal const bool LowStabilityWarningBassPulses = true;
    internal const int LowStabilityWarningBassCount = 3;
    /// <summary>
    /// Bell and bass timing share a 5 second start delay and 3 second spacing.
    /// </summary>
    internal const float WaningBellVolume = 0.9f;
    internal const float WarningBellVolume = 0.9f;
    internal const float WarningBellStartDelaySeconds = 5f;
    internal const float WarningBellSpacingSeconds = 3f;
    internal const float WarningBassVolume = 1f;
    internal const float WarningBassStartDelaySeconds = 5f;
    internal const float WarningBassSpacingSeconds = 3f;
    
    [Space]
    [Header("Sky Gear")]
    [SerializeField]
    private SkyGearSettings skyGear = new();
    /// <summary>
    /// Sky gear material values. GearMaterialSettings below uses the same alpha, fog weights and
    /// shadow brightness as its defaults.
    /// </summary>
    internal const float SkyGearTransitionSeconds = 2.5f;
    internal const float SkyGearAlpha = 1f;
    internal const float SkyGearHiddenFogWeight = 0.95f;
    internal const float SkyGearRaisedFogWeight = 0.7f;
    internal const float SkyGearShadowBrightness = 0.7f;
    internal const float SkyGearEmissionIntensity = 0f;
    /// <summary>
    /// The six sky gear arrays run in parallel, seven entries each, and entries at the same index
    /// belong together. For every index the hidden local Y is below the raised one.
    /// </summary>
    internal static readonly float[] SkyGearHiddenLocalY = [
        -134.48f,
        -400f,
        -151.6f,
        -1000f,
        -1000f,
        -3224f,
        -1106f
    ];
    internal static readonly float[] SkyGearRaisedLocalY = [
        15f,
        -37f,
        50.7f,
        70f,
        70f,
        216f,
        565f
    ];
    /// <summary>
    /// Every entry is 90 except index 5, which is 94.
    /// </summary>
    internal static readonly float[] SkyGearRiseInstability = [
        90f,
        90f,
        90f,
        90f,
        90f,
        94f,
        90f
    ];
    internal static readonly float[] SkyGearRotationSeconds = [
        75f,
        70f,
        65f,
        120f,
        110f,
        180f,
        130f
    ];
    /// <summary>
    /// Indices 0, 3 and 6 rotate in reverse.
    /// </summary>
    internal static readonly bool[] SkyGearReverseRotation = [
        true,
        false,
        false,
        true,
        false,
        false,
        true
    ];
    /// <summary>
    /// Only index 5 keeps its starting rotation.
    /// </summary>
    internal static readonly bool[] SkyGearKeepStartingRotation = [
        false,
        false,
        false,
        false,
        false,
        true,
        false
    ];
    
    /// <summary>
    /// Static mirror of the serialized hazardLibrary, set in Awake so static code can reach it.
    /// With more than one instance, the last Awake wins.
    /// </summary>
    internal static TemporalStormHazardLibrary HazardLibrary = null;
    /// <summary>
    /// Rifts start spawning at 35 instability and reach full rate at 100, with at most 8 alive and
    /// a delay of 18 to 36 seconds between spawns. Inside and outside placement each get 40
    /// attempts.
    /// </summary>
    internal const float RiftSpawnStartInstability = 35f;
    internal const float RiftFullSpawnInstability = 100f;
    internal const int RiftMaximumAlive = 8;
    internal const float RiftMinimumDistance = 20f;
    internal const float RiftProcessIntervalSeconds = 7f;
    internal const float RiftMinimumSpawnDelaySeconds = 18f;
    internal const float RiftMaximumSpawnDelaySeconds = 36f;
    internal const float RiftDespawnDelaySeconds = 7f;
    internal const float RiftInsideNodeSearchRadius = 12f;
    internal const float RiftOutsideNodeSearchRadius = 10f;
    internal const int RiftInsidePlacementAttempts = 40;
    internal const int RiftOutsidePlacementAttempts = 40;
    /// <summary>
    /// Twenty-one widths: one of 120, two of 80, three of 50, four of 40, five of 30 and six of 20.
    /// Tears are placed in this order, so the widest ones choose from an empty map. Each entry
    /// yields at most one tear.
    /// </summary>
    private static readonly float[] SpatialTearWidths = [
        120f,
        80f, 80f,
        50f, 50f, 50f,
        40f, 40f, 40f, 40f,
        30f, 30f, 30f, 30f, 30f,
        20f, 20f, 20f, 20f, 20f, 20f
    ];
    /// <summary>
    /// Trees with these four keys are ignored by the downward ground raycast when placing tears, so
    /// a tear can land under their canopy.
    /// </summary>
    private static readonly HashSet<NamespacedKey> SpatialTearIgnoredTreeKeys = [
        NamespacedKey.Vanilla("tree"),
        NamespacedKey.Vanilla("treeleaflessbrownzerozeroone_variant"),
        NamespacedKey.Vanilla("treeleaflesszerozerotwo_lodzero"),
        NamespacedKey.Vanilla("treeleaflesszerozerothree_lodzero")
    ];
    /// <summary>
    /// Up to 400 tries per width, each inside a 32 unit box around a random outside node. Tears
    /// keep 3 units of gap from each other and 6 from the ship.
    /// </summary>
    private const int SpatialTearPlacementAttempts = 400;
    private const float SpatialTearOutsideNodeSearchRadius = 32f;
    private const float SpatialTearSpacingPadding = 3f;
    private const float SpatialTearShipPadding = 6f;
    
    [Space]
    [Header("Thunderlord")]
    [SerializeField]
    private ThunderlordSettings thunderlord = new();
    /// <summary>
    /// The rise runs from 70 to 100 instability. Distance closes from 1900 to 475, local Y climbs
    /// from -240 to -50, and orbit speed ranges from 0.1 to 1.3 degrees per second.
    /// </summary>
    private const float ThunderlordRiseStartInstability = 70f;
    private const float ThunderlordRiseEndInstability = 100f;
    private const float ThunderlordTransitionSeconds = 2f;
    private const float ThunderlordHiddenDistance = 1900f;
    private const float ThunderlordRaisedDistance = 475f;
    private const float ThunderlordHiddenLocalY = -240f;
    private const float ThunderlordRaisedLocalY = -50f;
    private const float ThunderlordMinimumOrbitSpeed = 0.1f;
    private const float ThunderlordMaximumOrbitSpeed = 1.3f;
    private const float ThunderlordSmoothStopRange = 0.08f;
    private const float ThunderlordSmoothStopTime = 0.3f;
    
    [Space]
    [Header("Thunderlord Audio")]
    [SerializeField]
    private ThunderlordAudioSettings thunderlordAudio = new();
    /// <summary>
    /// Update sets the horizontal scale to elapsed seconds times 5, so the shockwave reaches a
    /// scale of 25 when its 5 second lifetime ends.
    /// </summary>
    internal const float ThunderlordShockwaveExpansionPerSecond = 5f;
    internal const float ThunderlordShockwaveLifetimeSeconds = 5f;
    internal const float ThunderlordShockwaveShoveForce = 24f;
    internal const float ThunderlordShockwaveCruiserForce = 5000f;
    internal const float ThunderlordShockwaveCruiserMass = 200f;
    /// <summary>
    /// Radius passed to DestroyTreeAtPosition for each tree the shockwave sweeps over.
    /// </summary>
    private const float ThunderlordShockwaveTreeDestroyRange = 1f;
    internal const float ThunderlordShockwaveShakeMagnitude = 0.32f;
    internal const float ThunderlordShockwaveShakeRiseSeconds = 0.025f;
    internal const float ThunderlordShockwaveShakeFallSeconds = 0.32f;
    internal const float ThunderlordShockwaveShakeFrequency = 38f;
    /// <summary>
    /// Step audio and shake limits, copied onto the animation events component in Awake.
    /// </summary>
    private const float ThunderlordMaximumStepVolume = 1f;
    private const float ThunderlordInsideStepVolumeMultiplier = 0.45f;
    private const float ThunderlordInsideStepShakeMultiplier = 0.35f;
    private const float ThunderlordMaximumStepShakeMagnitude = 0.105f;
    private const float ThunderlordStepShakeDurationSeconds = 0.65f;
    
    /// <summary>
    /// Both managers are found among the children in Awake and may be null. Every later use is
    /// guarded.
    /// </summary>
    private RustLightningManager rustLightningManager;
    private ThunderlordManager thunderlordManager;
    
    /// <summary>
    /// Created in Awake but registered only in OnEnable: the client receiver on the client feed,
    /// the server receiver on the server feed.
    /// </summary>
    private ClientInstabilityReceiver clientInstabilityReceiver;
    private ServerInstabilityReceiver serverInstabilityReceiver;
    
    /// <summary>
    /// Reset on every start and stop. OnEnable fills them only when the matching config option and
    /// assets are present.
    /// </summary>
    private AudioClip loadedLandingStingerClip;
    private AudioClip loadedSpatialTearOpenClip;
    /// <summary>
    /// Handles held so StopWeather can stop rift placement or the rift director, whichever is
    /// running.
    /// </summary>
    private Coroutine riftPlacementCoroutine;
    private Coroutine riftCoroutine;
    /// <summary>
    /// Five parallel pairs with the chances array below. The thresholds climb from 25 to 90, and
    /// the chances from 1% to 60%.
    /// </summary>
    internal static readonly float[] ItemTemporalRollInstabilities = [
        25f,
        40f,
        65f,
        70f,
        90f
    ];
    internal static readonly float[] ItemTemporalRollChances = [
        0.01f,
        0.05f,
        0.1f,
        0.25f,
        0.6f
    ];
    /// <summary>
    /// Rust starts at 1 and is full at 90. Rustic items use a 0.7 scrap multiplier and temporal
    /// ones 1.5. Both prefixes end with a space so they can go directly before an item name.
    /// </summary>
    internal const float ItemRustStartInstability = 1f;
    internal const float ItemFullRustInstability = 90f;
    internal const float ItemTemporalGlowStrength = 1f;
    internal const float ItemTemporalVibrationSeconds = 0.2f;
    internal const float ItemTemporalVibrationDistance = 0.035f;
    internal const float ItemTemporalVibrationFrequency = 55f;
    internal const float ItemRusticScrapValueMultiplier = 0.7f;
    internal const float ItemTemporalScrapValueMultiplier = 1.5f;
    internal const string ItemRusticPrefix = "Rustic ";
    internal const string ItemTemporalPrefix = "Temporal ";
    
    [Space]
    [Header("Item Effects")]
    [SerializeField]
    private ItemEffectSettings itemEffects = new();
    
    /// <summary>
    /// Sixteen bolts placed 700 to 1400 units away, with up to 100 degrees of orbit jitter. These
    /// and the rust lightning constants further down are all copied onto rustLightningManager in
    /// Awake.
    /// </summary>
    private const int RustLightningBoltCount = 16;
    private const float RustLightningMinimumDistance = 700f;
    private const float RustLightningMaximumDistance = 1400f;
    private const float RustLightningOrbitJitterDegrees = 100f;
    private const float RustLightningGroundSearchHeight = 40f;
    private const float RustLightningGroundSearchDepth = 90f;
    private const float RustLightningMissingGroundY = -50f;
    private const float RustLightningMinimumInstability = 25f;
    private const float RustLightningMaximumInstability = 100f;
    private const float RustLightningNearHeightMultiplier = 3f;
    
    [Space]
    [Header("Rust Lightning")]
    [SerializeField]
    private RustLightningSettings rustLightning = new();
    /// <summary>
    /// Header attributes attach to the next serialized field only, so where these constants sit
    /// among the headers does not affect the inspector.
    /// </summary>
    private const float RustLightningFarHeightMultiplier = 7f;
    private const float RustLightningNearWidthMultiplier = 15f;
    private const float RustLightningFarWidthMultiplier = 30f;
    private const float RustLightningEmissionIntensity = 12f;
    private const float RustLightningEdgeSoftness = 0.03f;
    private const float RustLightningAlpha = 1f;
    private const float RustLightningMinimumHeight = 1f;
    
    [Space]
    [Header("Screen Warp")]
    [SerializeField]
    private ScreenWarpSettings screenWarp = new();
    /// <summary>
    /// Copied into the static ScreenWarp fields at the end of Awake. The warp ramps from 25 to 100
    /// instability.
    /// </summary>
    private const float ScreenWarpStartInstability = 25f;
    private const float ScreenWarpFullInstability = 100f;
    private const float ScreenWarpMaximumWarpPixels = 16f;
    private const float ScreenWarpMaximumSplitPixels = 5f;
    private const float ScreenWarpWarningBoost = 0.5f;
    private const float ScreenWarpSpeed = 1.5f;
    private const float ScreenWarpSplitPulseSpeed = 1.4f;
    private const float ScreenWarpLineJitterSpeed = 1.3f;
    /// <summary>
    /// The rest of the rust lightning tuning, copied onto rustLightningManager in Awake like those
    /// above.
    /// </summary>
    private const float RustLightningMaximumHeight = 6f;
    private const int RustLightningStackedSegmentCount = 40;
    private const float RustLightningWidth = 0.035f;
    private const int RustLightningSegmentResolution = 3;
    private const float RustLightningTargetAngleMinimum = 0f;
    private const float RustLightningTargetAngleMaximum = 20f;
    private const int RustLightningBranchCount = 40;
    private const float RustLightningBranchLengthMultiplier = 5f;
    private const float RustLightningBranchWidthMultiplier = 1f;
    private const float RustLightningBranchAlphaMultiplier = 0.9f;
    private const float RustLightningBranchVisibilityLead = 0.2f;
    private const float RustLightningBranchContinuationChance = 0.8f;
    private const int RustLightningBranchContinuationDepth = 10;
    private const float RustLightningBranchContinuationScale = 0.804f;
    private const float RustLightningBranchAngleMinimum = 10f;
    private const float RustLightningBranchAngleMaximum = 55f;
    private const int RustLightningBranchGenerations = 4;
    /// <summary>
    /// Filled in Awake and used by Update's overlap query for trees in the shockwave.
    /// </summary>
    private int terrainLayerMask;
    /// <summary>
    /// Starts empty. OnEnable fills it, and StopWeather unloads it and resets it to empty, so a
    /// second StopWeather unloads nothing.
    /// </summary>
    private AudioClip[] loadedStormAudioClips = [];
    /// <summary>
    /// Fixed buffer for OverlapSphereNonAlloc. At most 8 colliders are reported per frame, and any
    /// more in range are left out that frame.
    /// </summary>
    private readonly Collider[] thunderlordShockwaveTreeColliders = new Collider[8];

    /// <summary>
    /// Runs once when the component is created, whether or not a round exists. It sets up shared
    /// helper state and child managers so that OnEnable only has to start them.
    /// </summary>
    private void Awake()
    {
        HazardLibrary = hazardLibrary;
        AudioHelpers.temporalStormLevelAmbience = ambienceLibrary;

        clientInstabilityReceiver = new ClientInstabilityReceiver(owner: this);
        serverInstabilityReceiver = new ServerInstabilityReceiver(owner: this);

        // includeInactive lets disabled child managers still be found.
        rustLightningManager = GetComponentInChildren<RustLightningManager>(includeInactive: true);
        thunderlordManager = GetComponentInChildren<ThunderlordManager>(includeInactive: true);
        terrainLayerMask = LayerMask.GetMask("Terrain");
        
        // Audio loops are set up before pitch is configured.
        Helpers.AudioHelpers.Initialise(
            owner: this,
            lowInstability: lowInstability,
            mediumInstability: mediumInstability,
            highInstability: highInstability,
            extremeInstability: extremeInstability
        );
        Helpers.AudioHelpers.ConfigurePitch(
            blacklist: pitchBlacklist
        );
        
        Helpers.ScreenEffectsHelpers.InitialiseVisual(
            owner: this,
            positionConstraint: visuals.PositionConstraint,
            volume: visuals.Volume,
            airborneRustParticlesAnchor: visuals.AirborneRustParticles
        );

        Helpers.ScreenEffectsHelpers.InitialiseEntity(
            opaqueMaterial: entityGlitch.OpaqueMaterial,
            transparentMaterial: entityGlitch.TransparentMaterial,
            owner: this
        );
        Helpers.ScreenEffectsHelpers.InitialiseRustDecals(positionConstraint: rustDecals.PositionConstraint);
        Helpers.WarningHelpers.Initialise(
            owner: this,
            sources: warnings.Sources,
            warningVolume: warnings.Volume,
            approachingWarningClip: warnings.ApproachingClip,
            imminentWarningClip: warnings.ImminentClip,
            lowStabilityWarningClip: warnings.LowStabilityClip,
            waningBellClip: warnings.WaningBellClip,
            warningBellClip: warnings.BellClip,
            warningBassClipA: warnings.BassClipA,
            warningBassClipB: warnings.BassClipB
        );
        Helpers.ScreenEffectsHelpers.InitialiseSkyGears(
            positionConstraint: skyGear.PositionConstraint,
            transforms: skyGear.Transforms,
            startingXRotationRange: skyGear.StartingXRotationRange,
            startingYRotationRange: skyGear.StartingYRotationRange,
            fogColor: skyGear.FogColor
        );

        Helpers.HazardHelpers.Initialise();

        Helpers.ItemEffectHelpers.Initialise(
            opaqueMaterial: itemEffects.OpaqueMaterial,
            transparentMaterial: itemEffects.TransparentMaterial,
            statusClip: itemEffects.StatusClip,
            rustColor: itemEffects.RustColor,
            temporalGlowColor: itemEffects.TemporalGlowColor,
            visualProgressCurve: itemEffects.VisualProgressCurve
        );

        // Each rust lightning setting comes from a constant, and the colors come from the
        // inspector defaults. OnEnable later replaces both colors with the config palette.
        if (rustLightningManager != null)
        {
            rustLightningManager.positionConstraint = rustLightning.PositionConstraint;
            rustLightningManager.boltPrefab = rustLightning.BoltPrefab;
            rustLightningManager.lightningMaterial = rustLightning.Material;
            rustLightningManager.boltCount = RustLightningBoltCount;
            rustLightningManager.minDistance = RustLightningMinimumDistance;
            rustLightningManager.maxDistance = RustLightningMaximumDistance;
            rustLightningManager.orbitJitterDegrees = RustLightningOrbitJitterDegrees;
            rustLightningManager.groundSearchHeight = RustLightningGroundSearchHeight;
            rustLightningManager.groundSearchDepth = RustLightningGroundSearchDepth;
            rustLightningManager.missingGroundY = RustLightningMissingGroundY;
            rustLightningManager.minInstability = RustLightningMinimumInstability;
            rustLightningManager.maxInstability = RustLightningMaximumInstability;
            rustLightningManager.nearHeightMultiplier = RustLightningNearHeightMultiplier;
            rustLightningManager.farHeightMultiplier = RustLightningFarHeightMultiplier;
            rustLightningManager.nearWidthMultiplier = RustLightningNearWidthMultiplier;
            rustLightningManager.farWidthMultiplier = RustLightningFarWidthMultiplier;
            rustLightningManager.baseColor = rustLightning.BaseColor;
            rustLightningManager.emissionColor = rustLightning.EmissionColor;
            rustLightningManager.emissionIntensity = RustLightningEmissionIntensity;
            rustLightningManager.edgeSoftness = RustLightningEdgeSoftness;
            rustLightningManager.alpha = RustLightningAlpha;
            rustLightningManager.minHeight = RustLightningMinimumHeight;
            rustLightningManager.maxHeight = RustLightningMaximumHeight;
            rustLightningManager.stackedSegmentCount = RustLightningStackedSegmentCount;
            rustLightningManager.width = RustLightningWidth;
            rustLightningManager.segmentResolution = RustLightningSegmentResolution;
            rustLightningManager.targetAngleMin = RustLightningTargetAngleMinimum;
            rustLightningManager.targetAngleMax = RustLightningTargetAngleMaximum;
            rustLightningManager.branchCount = RustLightningBranchCount;
            rustLightningManager.branchLengthMultiplier = RustLightningBranchLengthMultiplier;
            rustLightningManager.branchWidthMultiplier = RustLightningBranchWidthMultiplier;
            rustLightningManager.branchAlphaMultiplier = RustLightningBranchAlphaMultiplier;
            rustLightningManager.branchVisibilityLead = RustLightningBranchVisibilityLead;
            rustLightningManager.branchContinuationChance = RustLightningBranchContinuationChance;
            rustLightningManager.branchContinuationDepth = RustLightningBranchContinuationDepth;
            rustLightningManager.branchContinuationScale = RustLightningBranchContinuationScale;
            rustLightningManager.branchAngleMin = RustLightningBranchAngleMinimum;
            rustLightningManager.branchAngleMax = RustLightningBranchAngleMaximum;
            rustLightningManager.branchGenerations = RustLightningBranchGenerations;
            // Joins the static manager list. OnDestroy removes it again.
            RustLightningManager.managers.Add(rustLightningManager);
            // Initial mesh visibility follows the static temporarySkyVisible flag, and OnEnable
            // reapplies it.
            rustLightningManager.meshVisibilityEnabled = RustLightningManager.temporarySkyVisible;
        }

        if (thunderlordManager != null)
        {
            thunderlordManager.positionConstraint = thunderlord.PositionConstraint;
            thunderlordManager.thunderlordOrbitRoot = thunderlord.OrbitRoot;
            thunderlordManager.thunderlordTransform = thunderlord.VisualTransform;
            thunderlordManager.thunderlordRiseStartInstability = ThunderlordRiseStartInstability;
            thunderlordManager.thunderlordRiseEndInstability = ThunderlordRiseEndInstability;
            thunderlordManager.thunderlordTransitionSeconds = ThunderlordTransitionSeconds;
            thunderlordManager.thunderlordHiddenDistance = ThunderlordHiddenDistance;
            thunderlordManager.thunderlordRaisedDistance = ThunderlordRaisedDistance;
            thunderlordManager.thunderlordHiddenLocalY = ThunderlordHiddenLocalY;
            thunderlordManager.thunderlordRaisedLocalY = ThunderlordRaisedLocalY;
            thunderlordManager.thunderlordMinimumOrbitDegreesPerSecond = ThunderlordMinimumOrbitSpeed;
            thunderlordManager.thunderlordMaximumOrbitDegreesPerSecond = ThunderlordMaximumOrbitSpeed;
            thunderlordManager.thunderlordSmoothStopRange = ThunderlordSmoothStopRange;
            thunderlordManager.thunderlordSmoothStopTime = ThunderlordSmoothStopTime;
            thunderlordManager.thunderlordAnimationEvents = thunderlord.AnimationEvents;
            thunderlordManager.thunderlordRoarShockwave = thunderlord.RoarShockwave;
            thunderlordManager.thunderlordRoarAuraTransform = thunderlord.RoarAura;
            // Only logs. The manager is still configured when the aura is missing.
            if (thunderlordManager.thunderlordRoarAuraTransform == null) Log.Warn("Thunderlord roar aura transform is not assigned");
        }

        // Wired whenever the component is set, separate from the manager check above. It receives
        // the audio settings, step limits and the manager reference as it stands.
        if (thunderlord.AnimationEvents != null)
        {
            thunderlord.AnimationEvents.audioSource = thunderlordAudio.AudioSource;
            thunderlord.AnimationEvents.stepClipOne = thunderlordAudio.StepClipOne;
            thunderlord.AnimationEvents.stepClipTwo = thunderlordAudio.StepClipTwo;
            thunderlord.AnimationEvents.stepClipThree = thunderlordAudio.StepClipThree;
            thunderlord.AnimationEvents.anticipationSource = thunderlordAudio.AnticipationSource;
            thunderlord.AnimationEvents.anticipationClip = thunderlordAudio.AnticipationClip;
            thunderlord.AnimationEvents.roarClips = thunderlordAudio.RoarClips;
            thunderlord.AnimationEvents.roarThunderLibrary = thunderlordAudio.RoarLibrary;
            thunderlord.AnimationEvents.maximumStepAudioVolume = ThunderlordMaximumStepVolume;
            thunderlord.AnimationEvents.insideStepAudioVolumeMultiplier = ThunderlordInsideStepVolumeMultiplier;
            thunderlord.AnimationEvents.insideStepCameraShakeMultiplier = ThunderlordInsideStepShakeMultiplier;
            thunderlord.AnimationEvents.maximumStepCameraShakeMagnitude = ThunderlordMaximumStepShakeMagnitude;
            thunderlord.AnimationEvents.stepCameraShakeDurationSeconds = ThunderlordStepShakeDurationSeconds;
            thunderlord.AnimationEvents.thunderlordManager = thunderlordManager;
            // Looks up the Animator on the same GameObject.
            thunderlord.AnimationEvents.animator = thunderlord.AnimationEvents.GetComponent<Animator>();
        }

        if (thunderlord.RoarShockwave != null)
        {
            thunderlord.RoarShockwave.shockwaveCollider = thunderlordAudio.ShockwaveCollider;
            thunderlord.RoarShockwave.whooshSource = thunderlordAudio.ShockwaveAudioSource;
            // The prefab's Y scale is recorded before the X and Z scale are collapsed, and Update
            // and StopWeather rebuild the scale from it. For example, a Y of 3 rests at (0, 3, 0)
            // and reaches (10, 3, 10) after 2 seconds of playing.
            thunderlord.RoarShockwave.verticalScale = thunderlord.RoarShockwave.transform.localScale.y;
            thunderlord.RoarShockwave.elapsedSeconds = 0f;
            thunderlord.RoarShockwave.playing = false;
            thunderlord.RoarShockwave.transform.localScale =
                new Vector3(0f, thunderlord.RoarShockwave.verticalScale, 0f);
            // Arms a trigger on the shockwave collider and subscribes ShoveLocalPlayer to Entered.
            // OnDestroy removes the handler.
            thunderlord.RoarShockwave.localPlayerTrigger =
                LocalPlayerTrigger.Arm(thunderlord.RoarShockwave.shockwaveCollider);
            if (thunderlord.RoarShockwave.localPlayerTrigger != null)
                thunderlord.RoarShockwave.localPlayerTrigger.Entered +=
                    thunderlord.RoarShockwave.ShoveLocalPlayer;
            // The checks short-circuit, so Configure2DAudioSource only runs once a source and clip
            // exist. whooshReady is set only when all three succeed.
            if (thunderlord.RoarShockwave.whooshSource == null ||
                thunderlord.RoarShockwave.whooshSource.clip == null ||
                !Helpers.AudioHelpers.Configure2DAudioSource(thunderlord.RoarShockwave.whooshSource, false,
                    thunderlord.RoarShockwave.whooshSource.volume))
                Log.Warn("Thunderlord roar shockwave whoosh audio is not assigned");
            else
                thunderlord.RoarShockwave.whooshReady = true;
            // Stays inactive until something starts it playing.
            thunderlord.RoarShockwave.gameObject.SetActive(false);
        }

        // Static fields, so they hold whatever the most recent Awake wrote.
        ScreenWarp.screenWarpShader = screenWarp.Shader;
        ScreenWarp.startInstability = ScreenWarpStartInstability;
        ScreenWarp.fullInstability = ScreenWarpFullInstability;
        ScreenWarp.maxWarpPixels = ScreenWarpMaximumWarpPixels;
        ScreenWarp.maxSplitPixels = ScreenWarpMaximumSplitPixels;
        ScreenWarp.warningWarpBoost = ScreenWarpWarningBoost;
        ScreenWarp.warpSpeed = ScreenWarpSpeed;
        ScreenWarp.splitPulseSpeed = ScreenWarpSplitPulseSpeed;
        ScreenWarp.lineJitterSpeed = ScreenWarpLineJitterSpeed;
    }

    /// <summary>
    /// Starts the storm for one round. It loads assets, attaches item effects, starts audio and
    /// visuals, registers receivers, starts server hazards, and brings up rust lightning and the
    /// thunderlord.
    /// </summary>
    private void OnEnable()
    {
        // Returns before weatherRunning is set, so OnDisable will skip teardown for a storm that
        // never started.
        if (RoundManager.Instance == null) return;
        weatherRunning = true;
        TemporalStormAssets.Load();
        active = true;
        if (ConfigManager.DebugLogsEnabled.Value) Log.Warn("Debug mode is enabled");
        // The config is read once here. Turning glitch on mid-round does not set the active state
        // until the next start.
        if (ConfigManager.EntityGlitchEnabled.Value)
            EntityGlitchState.activeState = Helpers.ScreenEffectsHelpers.EntityGlitchState;
        var isServer = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        // Read before the round-active flag is set, so the level read afterwards shows how much
        // starting the round added.
        var previousServerInstability = 0f;
        if (isServer)
            TemporalInstabilityAPI.GetServerInstabilityLevel(out previousServerInstability);
        TemporalInstabilityAPI.SetTemporalStormRoundActive(true);
        if (isServer &&
            TemporalInstabilityAPI.GetServerInstabilityLevel(out var instability))
        {
            var daysPassed = StartOfRound.Instance.gameStats.daysSpent;
            // The days term scales linearly and stops growing at the configured day count. For
            // example, an amount of 20 over 10 days gives 10 on day 5, and still 20 on day 15.
            var daysPassedAmount = ConfigManager.DaysPassedInstabilityAmount.Value *
                                   Mathf.Min(daysPassed, ConfigManager.DaysPassedInstabilityDays.Value) /
                                   ConfigManager.DaysPassedInstabilityDays.Value;
            // Whatever is left after the days term is credited to moon time, clamped at 0. For
            // example, going from 5 to 40 with a days term of 10 gives 25. Used only in the log
            // line.
            var moonAmount = Mathf.Max(0, instability - previousServerInstability - daysPassedAmount);
            Log.Info(
                $"Temporal storm started on day {daysPassed}. Server instability starts at {instability:0.##}: +{daysPassedAmount:0.##} from days passed and +{moonAmount:0.##} from moon time");
        }
        else
        {
            Log.Info("Temporal storm weather started");
        }

        // Items in the ship room, items that already have an ItemEffect, and items where Attach
        // fails are all skipped. Only successful attaches are counted.
        var outdoorItems = FindItems.Active();
        var attachedOutdoorItemCount = 0;
        for (var index = 0; index < outdoorItems.Count; index++)
        {
            var item = outdoorItems[index];
            if (item.isInShipRoom || item.GetComponent<ItemEffect>() != null ||
                !ItemEffect.Attach(item, out _))
                continue;
            attachedOutdoorItemCount++;
        }

        Log.Debug($"Attached temporal effects to {attachedOutdoorItemCount} existing outdoor items");

        // Cleared on every start so a stinger that is turned off leaves no clip from a previous
        // round.
        loadedLandingStingerClip = null;
        if (ConfigManager.TemporalStormStingerEnabled.Value && landingStingerSource != null)
            loadedLandingStingerClip = landingStingerSource.clip;
        loadedSpatialTearOpenClip = null;
        // The opening clip comes from the SpatialTear component anywhere under the prefab,
        // including inactive children. Each missing piece only logs a warning.
        if (hazardLibrary == null || hazardLibrary.SpatialTearPrefab == null)
            Log.Warn("Spatial Tear prefab is not assigned");
        else
        {
            var spatialTear = hazardLibrary.SpatialTearPrefab.GetComponentInChildren<SpatialTear>(includeInactive: true);
            if (spatialTear == null)
                Log.Warn("Spatial Tear prefab component is missing");
            else
            {
                loadedSpatialTearOpenClip = spatialTear.OpenAudioClip;
                if (loadedSpatialTearOpenClip == null) Log.Warn("Spatial Tear opening audio clip is not assigned");
            }
        }

        // Clips from the audio and warning states, plus the stinger and tear clips, are gathered
        // into one array and loaded together. StopWeather unloads the same array.
        loadedStormAudioClips = Helpers.AudioHelpers.GetStormAudioClips(
            manager: Helpers.AudioHelpers.state,
            warningManager: WarningHelpers.state,
            landingStingerClip: loadedLandingStingerClip,
            spatialTearOpenClip: loadedSpatialTearOpenClip
        );
        Helpers.AudioHelpers.LoadAudioClips(loadedStormAudioClips);
        // The volume cap and the stinger both depend on the background audio sources being ready.
        if (Helpers.AudioHelpers.state.audioSourcesReady)
        {
            Helpers.AudioHelpers.state.maximumAudioVolume = ConfigManager.MaxBackgroundAudioVolume.Value;
            if (ConfigManager.TemporalStormStingerEnabled.Value)
            {
                if (landingStingerSource == null || loadedLandingStingerClip == null)
                    Log.Warn("Temporal Storm landing stinger source or clip is missing");
                else
                {
                    landingStingerSource.Play();
                    Log.Debug("Played Temporal Storm landing stinger");
                }
            }
        }

        // Warning volume caps are applied only when the warning helper reports ready.
        if (WarningHelpers.state.warningReady)
            WarningHelpers.SetConfiguredVolumes(
                approaching: ConfigManager.MaxApproachingWarningAudioVolume.Value,
                imminent: ConfigManager.MaxImminentWarningAudioVolume.Value,
                lowStability: ConfigManager.MaxLowStabilityAudioVolume.Value,
                waning: ConfigManager.MaxWaningAudioVolume.Value,
                bell: ConfigManager.MaxWarningBellAudioVolume.Value
            );

        Helpers.ScreenEffectsHelpers.StartVisuals(StartOfRound.Instance);
        Helpers.ScreenEffectsHelpers.StartRustDecals(StartOfRound.Instance);
        // Pitching starts with the same item list used for attaching effects above.
        if (ConfigManager.AudioPitchingEnabled.Value)
            Helpers.AudioHelpers.pitchState.StartAudioPitching(activeItems: outdoorItems);
        Helpers.ScreenEffectsHelpers.StartSkyGears();
        // Each CameraSwitchEvent listener added during start is removed again in StopWeather.
        StartOfRound.Instance.CameraSwitchEvent.AddListener(
            call: Helpers.ScreenEffectsHelpers.skyGearState.BindPositionConstraint
        );
        Helpers.ScreenEffectsHelpers.skyGearState.SetSkyGearSeed();
        
        // The server receiver is registered here. The client receiver is registered only after
        // rust lightning is set up.
        if (serverInstabilityReceiver != null)
            TemporalInstabilityAPI.Register(serverInstabilityReceiver, TemporalInstabilityFeed.Server);
        if (TemporalInstabilityManager.Instance is { } instabilityManager) instabilityManager.StartWeatherHazards();

        // Server only: debug rift numbering restarts at 1, and placement runs as a coroutine so it
        // can spread over frames.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            TemporalRift.nextDebugRiftNumber = 1;
            CoroutineTools.Start(this, ref riftPlacementCoroutine, RunRiftPlacementPreparation());
        }

        if (rustLightningManager != null)
        {
            // Config palette colors replace the inspector colors set in Awake.
            var palette = ConfigManager.LightningColors;
            rustLightningManager.baseColor = palette.RustBaseColor;
            rustLightningManager.emissionColor = palette.RustEmissionColor;
            rustLightningManager.meshVisibilityEnabled = RustLightningManager.temporarySkyVisible;
            // Binds once now and again on every camera switch.
            rustLightningManager.BindToCamera();
            StartOfRound.Instance.CameraSwitchEvent.AddListener(rustLightningManager.BindToCamera);
            TemporalInstabilityAPI.Register(rustLightningManager,
                TemporalInstabilityFeed.Server);
            rustLightningManager.ShowBolts();
            // Not forced: bolts already generated this round are kept.
            rustLightningManager.BuildLightning(force: false);
        }
        if (clientInstabilityReceiver != null)
            TemporalInstabilityAPI.Register(clientInstabilityReceiver, TemporalInstabilityFeed.Client);

        if (thunderlordManager != null)
        {
            ThunderlordManager.activeThunderlords.Add(thunderlordManager);
            ThunderlordRoarHelpers.FindRoarTargets();
            if (thunderlord.AnimationEvents != null)
                ThunderlordRoarHelpers.StartLightning(
                    thunderlord.AnimationEvents.RoarThunderClips,
                    thunderlordManager.transform);
            // The thunderlord is hidden and deactivated first, then registered on the client feed
            // so it receives levels.
            thunderlordManager.SetThunderlordMeshVisible(false);
            thunderlordManager.SetThunderlordGameObjectActive(false);
            thunderlordManager.RefreshPositionConstraint();
            StartOfRound.Instance.CameraSwitchEvent.AddListener(thunderlordManager.RefreshPositionConstraint);
            TemporalInstabilityAPI.Register(thunderlordManager,
                TemporalInstabilityFeed.Client);
            // Copies the target into the current raise amount before ApplyThunderlordState, so the
            // first applied state uses the target directly.
            thunderlordManager.currentThunderlordRaisedAmount = thunderlordManager.targetThunderlordRaisedAmount;
            thunderlordManager.ApplyThunderlordState(0f);
            thunderlordManager.UpdateThunderlordMeshVisibility();
            // The motion coroutine starts only when the manager reports itself active.
            if (thunderlordManager.ThunderlordIsActive)
                CoroutineTools.Start(thunderlordManager, ref thunderlordManager.thunderlordMotionCoroutine,
                    thunderlordManager.AnimateThunderlord());
        }
    }

    /// <summary>
    /// Runs the preparation steps in order: rift placements, then spatial tear locations, then the
    /// rift director.
    /// </summary>
    private IEnumerator RunRiftPlacementPreparation()
    {
        yield return HazardHelpers.state.BuildRiftPlacements();

        yield return BuildSpatialTearLocations();
        
        // Checked again because the component may have been disabled, or the server role lost,
        // during the frames the earlier steps took.
        if (isActiveAndEnabled && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            CoroutineTools.Start(this, ref riftCoroutine, HazardHelpers.state.RunRiftDirector());
        // Cleared so StopWeather finds no placement coroutine left to stop.
        riftPlacementCoroutine = null;
    }

    /// <summary>
    /// Server-side search for one ground position per entry of SpatialTearWidths, widest first.
    /// Each try picks a random outside AI node, finds a navmesh point near it, and casts down to
    /// the ground. It rejects the spot if there is no hit, the hit is a railing, the edge check
    /// gives zero, the spot is near the ship or in the corridor behind it, or the spot overlaps a
    /// tear already placed. Results go to clients in one SpawnSpatialTearsRpc.
    /// </summary>
    private IEnumerator BuildSpatialTearLocations()
    {
        if (hazardLibrary == null || hazardLibrary.SpatialTearPrefab == null)
        {
            Log.Error("Spatial Tear prefab is missing from the hazard library");
            yield break;
        }

        // With no nodes there is nothing to sample from, and the random index below would have an
        // empty range.
        if (RoundManager.Instance.outsideAINodes.Length == 0)
        {
            Log.Warn("Spatial Tear placement found no outside AI nodes");
            yield break;
        }

        // Seeded from the map seed, so a given map gets the same sequence of tries.
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 666);
        // Shared hit buffer for every raycast in the search.
        var raycastHits = new RaycastHit[16];
        var positions = new List<Vector3>();
        var rotations = new List<Quaternion>();
        var widths = new List<float>();
        var shipBounds = StartOfRound.Instance.shipBounds;
        var shipLandingPosition = StartOfRound.Instance.shipLandingPosition;
        // The ship's right axis, flattened onto the ground plane, serves as its rear direction.
        var shipRearDirection = shipLandingPosition.right;
        shipRearDirection.y = 0f;
        shipRearDirection.Normalize();
        // The horizontal axis at right angles to the rear direction.
        var shipSideDirection = Vector3.Cross(Vector3.up, shipRearDirection);
        // Projects the ship bounds' half size onto the side axis. For a side axis of (0, 0, 1),
        // the half width is simply the Z extent. Without bounds the corridor is zero wide.
        var shipRearCorridorHalfWidth = shipBounds == null
            ? 0f
            : Mathf.Abs(shipSideDirection.x) * shipBounds.bounds.extents.x +
              Mathf.Abs(shipSideDirection.z) * shipBounds.bounds.extents.z;
        var railingLayer = LayerMask.NameToLayer("Railing");
        foreach (var tearWidth in SpatialTearWidths)
        {
            var tearRadius = tearWidth * 0.5f;
            for (var attempt = 0; attempt < SpatialTearPlacementAttempts; attempt++)
            {
                var node = RoundManager.Instance.outsideAINodes[random.Next(0, RoundManager.Instance.outsideAINodes.Length)];
                // Raised 2 units so the downward ray starts above the navmesh surface.
                var candidate = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(
                               node.transform.position,
                               SpatialTearOutsideNodeSearchRadius,
                               default,
                               random
                           ) + Vector3.up * 2f;
                if (!RoundManager.Instance.GotNavMeshPositionResult || !HazardHelpers.FindClosestRaycastHit(
                        origin: candidate,
                        direction: Vector3.down,
                        hits: raycastHits,
                        maxDistance: 100f,
                        layerMask: StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        queryTriggerInteraction: QueryTriggerInteraction.Ignore,
                        closestHit: out var groundHit,
                        skipCollider: IsSpatialTearIgnoredTreeCollider) || groundHit.collider.gameObject.layer == railingLayer)
                {
                    // The result is true on attempts 7, 15, 23 and so on, so a failing search
                    // yields one frame per 8 tries.
                    if ((attempt & 7) == 7) yield return null;
                    continue;
                }

                // Pulls the point back from edges by the tear's radius. A zero result counts as
                // failure below.
                var position = RoundManager.Instance.PositionEdgeCheck(groundHit.point, tearRadius);
                var shipOffset = position - shipLandingPosition.position;
                shipOffset.y = 0f;
                // A positive rear distance means behind the ship. The side distance is the
                // absolute offset across the corridor.
                var rearDistance = Vector3.Dot(shipOffset, shipRearDirection);
                var sideDistance = Mathf.Abs(Vector3.Dot(shipOffset, shipSideDirection));
                // For a 20 wide tear, the radius is 10 and the minimum ship distance is 16.
                var minimumShipDistance = tearRadius + SpatialTearShipPadding;
                // Rejects the spot when it is zero, when it lies within the minimum distance of
                // the ship bounds, or when it sits in the corridor from just in front of the ship
                // backwards. With a minimum of 16, that corridor covers any rear distance of at
                // least -16 where the side distance is within the half width plus 16.
                if (position == Vector3.zero ||
                    shipBounds != null &&
                    (shipBounds.ClosestPoint(position) - position).sqrMagnitude <=
                    minimumShipDistance * minimumShipDistance ||
                    rearDistance >= -minimumShipDistance &&
                    sideDistance <= shipRearCorridorHalfWidth + minimumShipDistance)
                {
                    if ((attempt & 7) == 7) yield return null;
                    continue;
                }

                var tooClose = false;
                for (var tearIndex = 0; tearIndex < positions.Count; tearIndex++)
                {
                    // Each pair needs half the sum of their widths plus 3. For example, widths 120
                    // and 80 need 103 units between centres.
                    var minimumDistance = (widths[tearIndex] + tearWidth) * 0.5f +
                                          SpatialTearSpacingPadding;
                    var offset = positions[tearIndex] - position;
                    if (offset.sqrMagnitude >= minimumDistance * minimumDistance) continue;
                    tooClose = true;
                    break;
                }

                if (tooClose)
                {
                    if ((attempt & 7) == 7) yield return null;
                    continue;
                }

                // The three lists grow together, so one index describes one tear. The yaw comes
                // from the same seeded random.
                positions.Add(position);
                rotations.Add(Quaternion.Euler(0f, Utility.RandomRange(random, 0f, 360f), 0f));
                widths.Add(tearWidth);
                // One success per width ends the tries for that width. If all 400 fail, that width
                // gets no tear.
                break;
            }

            // Yields after every width, whether or not it was placed.
            yield return null;
        }

        Log.Debug($"Generated {positions.Count} Spatial Tear locations");
        if (positions.Count < SpatialTearWidths.Length)
            Log.Warn($"Generated {positions.Count} of {SpatialTearWidths.Length} Spatial Tear locations");
        // Sends nothing when no spot was found or the instability manager does not exist.
        if (positions.Count > 0 && TemporalInstabilityManager.Instance != null)
            TemporalInstabilityManager.Instance.SpawnSpatialTearsRpc(positions.ToArray(), rotations.ToArray(),
                widths.ToArray());
    }

    /// <summary>
    /// Skip callback for the ground raycast. It returns true only when a parent's namespaced key is
    /// one of the ignored tree keys, so the ray passes through those trees to what lies below.
    /// </summary>
    private static bool IsSpatialTearIgnoredTreeCollider(Collider collider)
    {
        var mapObject = collider.GetComponentInParent<DawnMapObjectNamespacedKeyContainer>();
        return mapObject != null && SpatialTearIgnoredTreeKeys.Contains(mapObject.Value);
    }

    /// <summary>
    /// Per-frame motion for pitch, sky gears and airborne rust runs first. The shockwave section
    /// after it runs only while a shockwave is playing.
    /// </summary>
    private void Update()
    {
        if (RoundManager.Instance == null) return;
        Helpers.AudioHelpers.pitchState.UpdateAudioPitching(Time.deltaTime);
        Helpers.ScreenEffectsHelpers.skyGearState.UpdateGearMotion();
        
        Helpers.ScreenEffectsHelpers.UpdateAirborneRustParticles();
        
        if (thunderlord.RoarShockwave == null || !thunderlord.RoarShockwave.playing) return;
        thunderlord.RoarShockwave.elapsedSeconds += Time.deltaTime;
        // For example, at 1.2 seconds the horizontal scale is 6, while Y stays at the recorded
        // vertical scale.
        var expansion = thunderlord.RoarShockwave.elapsedSeconds * ThunderlordShockwaveExpansionPerSecond;
        thunderlord.RoarShockwave.transform.localScale = new Vector3(expansion,
            thunderlord.RoarShockwave.verticalScale, expansion);
        var shockwaveBounds = thunderlord.RoarShockwave.shockwaveCollider.bounds;
        // Uses the larger horizontal extent of the collider bounds as one sweep radius for trees,
        // vehicles and items.
        var sweepRadius = Mathf.Max(shockwaveBounds.extents.x, shockwaveBounds.extents.z);
        // Queries the terrain layer and includes triggers, so tree trigger volumes are found.
        var treeColliderCount = Physics.OverlapSphereNonAlloc(shockwaveBounds.center, sweepRadius,
            thunderlordShockwaveTreeColliders, terrainLayerMask, QueryTriggerInteraction.Collide);
        thunderlord.RoarShockwave.SweepVehicles(shockwaveBounds.center, sweepRadius);
        thunderlord.RoarShockwave.SweepItems(shockwaveBounds.center, sweepRadius);
        // Only colliders with a TerrainObstacleTrigger lead to a tree being destroyed, at that
        // trigger's position.
        for (var index = 0; index < treeColliderCount; index++)
        {
            if (thunderlordShockwaveTreeColliders[index].TryGetComponent<TerrainObstacleTrigger>(out var treeInfo))
                RoundManager.Instance.DestroyTreeAtPosition(treeInfo.transform.position,
                    ThunderlordShockwaveTreeDestroyRange);
        }
        // Once the lifetime is over, the shockwave stops playing and is deactivated. StopWeather
        // resets it to zero width.
        if (thunderlord.RoarShockwave.elapsedSeconds < ThunderlordShockwaveLifetimeSeconds) return;
        thunderlord.RoarShockwave.playing = false;
        thunderlord.RoarShockwave.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tears down only a storm that OnEnable actually started.
    /// </summary>
    private void OnDisable()
    {
        if (!weatherRunning) return;
        weatherRunning = false;
        StopWeather();
    }

    /// <summary>
    /// Reverses OnEnable. It clears the active flag, stops the shockwave, unregisters receivers,
    /// and resets audio, warnings, visuals, pitch, glitch and sky gears. It then stops rift
    /// coroutines and hazards, clears tears, and shuts down rust lightning and the thunderlord.
    /// Every manager and source is null-checked, so the method can run more than once.
    /// </summary>
    private void StopWeather()
    {
        active = false;
        if (thunderlord.AnimationEvents != null) thunderlord.AnimationEvents.ResetRoarBackgroundAudioVolume();
        if (thunderlord.RoarShockwave != null)
        {
            CoroutineTools.Stop(thunderlord.RoarShockwave, ref thunderlord.RoarShockwave.screenShakeCoroutine);
            Helpers.ScreenEffectsHelpers.ClearShockwave();
            thunderlord.RoarShockwave.playing = false;
            thunderlord.RoarShockwave.elapsedSeconds = 0f;
            thunderlord.RoarShockwave.transform.localScale =
                new Vector3(0f, thunderlord.RoarShockwave.verticalScale, 0f);
            thunderlord.RoarShockwave.gameObject.SetActive(false);
        }

        // The receivers are unregistered first, so the rest of teardown runs without them on
        // either feed.
        if (clientInstabilityReceiver != null)
            TemporalInstabilityAPI.Unregister(clientInstabilityReceiver);
        if (serverInstabilityReceiver != null)
            TemporalInstabilityAPI.Unregister(serverInstabilityReceiver);
        // Cached once and null-checked before each listener removal below.
        var startOfRound = StartOfRound.Instance;
        TemporalInstabilityAPI.SetTemporalStormRoundActive(false);
        if (Helpers.AudioHelpers.state.audioSourcesReady)
            Helpers.AudioHelpers.ResetAudio();
        // Unloads exactly the array loaded in OnEnable, then replaces it with an empty one.
        Helpers.AudioHelpers.UnloadAudioClips(loadedStormAudioClips);
        loadedStormAudioClips = [];
        loadedLandingStingerClip = null;
        loadedSpatialTearOpenClip = null;
        if (WarningHelpers.state.warningReady)
            WarningHelpers.Reset();
        Helpers.ScreenEffectsHelpers.StopVisuals(startOfRound);
        Helpers.ScreenEffectsHelpers.StopRustDecals(startOfRound);
        Helpers.AudioHelpers.ResetPitch();
        Helpers.ScreenEffectsHelpers.ResetEntity();
        Helpers.ScreenEffectsHelpers.StopSkyGears();
        if (startOfRound != null)
            startOfRound.CameraSwitchEvent.RemoveListener(
                call: Helpers.ScreenEffectsHelpers.skyGearState.BindPositionConstraint
            );
        // Stops both handles, since placement may still be running when the storm ends.
        CoroutineTools.Stop(this, ref riftCoroutine);
        CoroutineTools.Stop(this, ref riftPlacementCoroutine);
        HazardHelpers.state.Reset();
        if (TemporalInstabilityManager.Instance is { } instabilityManager) instabilityManager.StopWeatherHazards();
        if (TemporalInstabilityManager.Instance != null)
            TemporalInstabilityManager.Instance.ClearSpatialTears();
        if (rustLightningManager != null)
        {
            // Hidden and its generated lightning cleaned up, but it stays in the static manager
            // list until OnDestroy.
            rustLightningManager.meshVisibilityEnabled = false;
            rustLightningManager.CleanupGeneratedLightning();
            if (startOfRound != null)
                startOfRound.CameraSwitchEvent.RemoveListener(rustLightningManager.BindToCamera);
            TemporalInstabilityAPI.Unregister(rustLightningManager);
        }

        // Removes the thunderlord from the active set, stops its coroutines and lightning, and
        // hides it. It then restores visibility, orbit multipliers and the roaring flag to these
        // values for the next start.
        if (thunderlordManager != null)
        {
            ThunderlordManager.activeThunderlords.Remove(thunderlordManager);
            CoroutineTools.Stop(thunderlordManager, ref thunderlordManager.thunderlordRoarLightningCoroutine);
            ThunderlordRoarHelpers.StopLightning();
            if (startOfRound != null)
                startOfRound.CameraSwitchEvent.RemoveListener(thunderlordManager.RefreshPositionConstraint);
            TemporalInstabilityAPI.Unregister(thunderlordManager);
            CoroutineTools.Stop(thunderlordManager, ref thunderlordManager.thunderlordMotionCoroutine);
            thunderlordManager.SetThunderlordMeshVisible(false);
            thunderlordManager.SetThunderlordGameObjectActive(false);
            thunderlordManager.thunderlordMeshVisible = true;
            thunderlordManager.orbitSpeedMultiplier = 1f;
            thunderlordManager.targetOrbitSpeedMultiplier = 1f;
            thunderlordManager.roaringSet = true;
        }

        // Drops the local player reference and stops both shake coroutines before their screen
        // effects are cleared.
        if (thunderlord.AnimationEvents != null)
        {
            thunderlord.AnimationEvents.localPlayer = null;
            CoroutineTools.Stop(thunderlord.AnimationEvents,
                ref thunderlord.AnimationEvents.stepCameraShakeCoroutine);
            CoroutineTools.Stop(thunderlord.AnimationEvents,
                ref thunderlord.AnimationEvents.roarCameraShakeCoroutine);
            Helpers.ScreenEffectsHelpers.ClearFootstep();
            Helpers.ScreenEffectsHelpers.ClearRoar();
            Helpers.ScreenEffectsHelpers.ClearRoarAirborneRust();
            Helpers.ScreenEffectsHelpers.ClearShockwave();
        }

        // Runs whether or not animation events exist, so these screen effects are always cleared.
        Helpers.ScreenEffectsHelpers.ClearWarning();
        Helpers.ScreenEffectsHelpers.ClearFootstep();
        Helpers.ScreenEffectsHelpers.ClearRoar();
        Helpers.ScreenEffectsHelpers.ClearShockwave();
        Log.Info("Temporal storm weather stopped");
    }

    /// <summary>
    /// Calls StopWeather whether or not OnDisable already ran. It then releases what Awake set up:
    /// rust decal state, the shockwave trigger handler, bolt meshes, the manager list entries and
    /// item effect helpers.
    /// </summary>
    private void OnDestroy()
    {
        StopWeather();
        Helpers.ScreenEffectsHelpers.Destroy(manager: Helpers.ScreenEffectsHelpers.rustDecalState);
        if (thunderlord.RoarShockwave != null && thunderlord.RoarShockwave.localPlayerTrigger != null)
            thunderlord.RoarShockwave.localPlayerTrigger.Entered -=
                thunderlord.RoarShockwave.ShoveLocalPlayer;
        if (rustLightningManager != null)
        {
            // The version counter changes before the bolt meshes are destroyed. Null bolt entries
            // are skipped.
            rustLightningManager.generationVersion++;
            for (var index = 0; index < rustLightningManager.bolts.Count; index++)
            {
                var bolt = rustLightningManager.bolts[index];
                if (bolt != null) bolt.DestroyMesh();
            }

            RustLightningManager.managers.Remove(rustLightningManager);
        }

        if (thunderlordManager != null)
        {
            ThunderlordManager.activeThunderlords.Remove(thunderlordManager);
            CoroutineTools.Stop(thunderlordManager, ref thunderlordManager.thunderlordRoarLightningCoroutine);
            ThunderlordRoarHelpers.StopLightning();
            CoroutineTools.Stop(thunderlordManager, ref thunderlordManager.thunderlordMotionCoroutine);
        }

        // Runs last, after both managers have been released.
        ItemEffectHelpers.Clear();
    }

    /// <summary>
    /// An audio source and clip pair for one of the four instability loops.
    /// </summary>
    [Serializable]
    internal class AudioLoopSettings
    {
        [Tooltip("Audio source used by this instability loop")]
        public AudioSource AudioSource;
        [Tooltip("Clip used by this instability loop")]
        public AudioClip AudioClip;
    }

    /// <summary>
    /// Inspector list of sources passed to pitch configuration. It defaults to empty.
    /// </summary>
    [Serializable]
    internal class PitchBlacklist
    {
        [Tooltip("Audio sources that must never receive temporal pitch effects")]
        public AudioSource[] Sources = [];
    }

    [Serializable]
    internal class VisualSettings
    {
        [Tooltip("Position Constraint used to follow the local camera")]
        public PositionConstraint PositionConstraint;
        [Tooltip("Volume controlled by temporal instability")]
        public Volume Volume;
        [Tooltip("Anchor used by the dynamically loaded Airborne Rust Particles visual effect")]
        public Transform AirborneRustParticles;
    }

    /// <summary>
    /// Five plain values whose names match the VisualVolume constants one to one.
    /// </summary>
    [Serializable]
    internal class VisualVolumeSettings
    {
        public float StartLevel;
        public float FullLevel;
        public float StartWeight;
        public float FullWeight;
        public float TransitionSeconds;
    }

    [Serializable]
    internal class EntityGlitchSettings
    {
        [Tooltip("Opaque material used for temporal entity glitches")]
        public Material OpaqueMaterial;
        [Tooltip("Transparent material used for temporal entity glitches")]
        public Material TransparentMaterial;
    }

    [Serializable]
    internal class RustDecalSettings
    {
        [Tooltip("Position Constraint used to follow the local camera")]
        public PositionConstraint PositionConstraint;
    }

    /// <summary>
    /// Start and full instability pair, named like the RustDecal constants.
    /// </summary>
    [Serializable]
    internal class RustDecalActivationSettings
    {
        public float StartInstability;
        public float FullInstability;
    }

    /// <summary>
    /// Start and end angle pair, named like the RustDecal angle constants.
    /// </summary>
    [Serializable]
    internal class RustDecalAngleFadeSettings
    {
        public float StartAngle;
        public float EndAngle;
    }

    /// <summary>
    /// Four sources passed together to WarningHelpers.Initialise through WarningSettings.Sources.
    /// </summary>
    [Serializable]
    internal class WarningAudioSources
    {
        [Tooltip("Main warning source")]
        public AudioSource WarningSource;
        [Tooltip("Warning bell source")]
        public AudioSource BellSource;
        [Tooltip("First bass source")]
        public AudioSource BassSourceA;
        [Tooltip("Second bass source")]
        public AudioSource BassSourceB;
    }

    /// <summary>
    /// Per-tier warning values. The defaults give full volume and weight, a 0.03 shake and one
    /// bell.
    /// </summary>
    [Serializable]
    internal class WarningEventSettings
    {
        public float EnterLevel;
        public AudioClip WarningClip;
        public bool PlayBellTolls;
        public bool PlayBassPulses;
        public int BassPulseCount;
        public float WarningVolume = 1f;
        public float WarningVolumeWeight = 1f;
        public float CameraShakeMagnitude = 0.03f;
        public int BellCount = 1;
    }

    [Serializable]
    internal class WaningEventSettings
    {
        public AudioClip WaningBellClip;
        public float WaningBellVolume = 1f;
    }

    /// <summary>
    /// Defaults of full volume, a 5 second start delay and 3 second spacing.
    /// </summary>
    [Serializable]
    internal class BellSettings
    {
        public AudioClip BellClip;
        public float BellVolume = 1f;
        public float StartDelaySeconds = 5f;
        public float SpacingSeconds = 3f;
    }

    /// <summary>
    /// Defaults of full volume, a 6.5 second start delay and 3 second spacing.
    /// </summary>
    [Serializable]
    internal class BassSettings
    {
        public AudioClip BassClipA;
        public AudioClip BassClipB;
        public float BassVolume = 1f;
        public float StartDelaySeconds = 6.5f;
        public float SpacingSeconds = 3f;
    }

    [Serializable]
    internal class EnvelopeSettings
    {
        public float DurationSeconds = 28f;
        public float FadeSeconds = 10f;
    }

    /// <summary>
    /// Its volume, clips and sources are passed field by field to WarningHelpers.Initialise in
    /// Awake. Sources starts as a new empty set.
    /// </summary>
    [Serializable]
    internal class WarningSettings
    {
        [Tooltip("Warning volume override volume")]
        public Volume Volume;
        [Tooltip("Approaching warning clip")]
        public AudioClip ApproachingClip;
        [Tooltip("Imminent warning clip")]
        public AudioClip ImminentClip;
        [Tooltip("Low stability warning clip")]
        public AudioClip LowStabilityClip;
        [Tooltip("Waning bell clip")]
        public AudioClip WaningBellClip;
        [Tooltip("Warning bell clip")]
        public AudioClip BellClip;
        [Tooltip("First warning bass clip")]
        public AudioClip BassClipA;
        [Tooltip("Second warning bass clip")]
        public AudioClip BassClipB;
        [Tooltip("Warning, bell, and bass audio sources")]
        public WarningAudioSources Sources = new();
    }

    [Serializable]
    internal class GearMaterialSettings
    {
        public float EmissionIntensity;
        public float Alpha = 1f;
        public float HiddenFogWeight = 0.95f;
        public float RaisedFogWeight = 0.7f;
        public Color FogColor = Color.black;
        public float ShadowBrightness = 0.7f;
    }

    /// <summary>
    /// The gear transforms and the X and Y starting rotation ranges go to InitialiseSkyGears. By
    /// default X ranges from -50 to 50 and Y from 0 to 360.
    /// </summary>
    [Serializable]
    internal class SkyGearSettings
    {
        [Tooltip("Position Constraint used to follow the local camera")]
        public PositionConstraint PositionConstraint;
        [Tooltip("Transforms used by the temporary sky gear")]
        public Transform[] Transforms = [];
        [Tooltip("Initial X rotation range for sky gear")]
        public Vector2 StartingXRotationRange = new(-50f, 50f);
        [Tooltip("Initial Y rotation range for sky gear")]
        public Vector2 StartingYRotationRange = new(0f, 360f);
        [Tooltip("Fog color applied to sky gear")]
        public Color FogColor = Color.black;
    }

    /// <summary>
    /// Scene references for the thunderlord. Awake checks each component for null before wiring it.
    /// </summary>
    [Serializable]
    internal class ThunderlordSettings
    {
        [Tooltip("PositionConstraint used to follow the local camera")]
        public PositionConstraint PositionConstraint;
        [Tooltip("Thunderlord orbit transform")]
        public Transform OrbitRoot;
        [Tooltip("Thunderlord visual transform")]
        public Transform VisualTransform;
        [Tooltip("Thunderlord animation event component")]
        public ThunderlordAnimationEvents AnimationEvents;
        [Tooltip("Thunderlord roar shockwave component")]
        public ThunderlordRoarShockwave RoarShockwave;
        [Tooltip("Thunderlord roar aura transform")]
        public Transform RoarAura;
    }

    /// <summary>
    /// Audio and collider references that Awake copies onto the animation events and the roar
    /// shockwave.
    /// </summary>
    [Serializable]
    internal class ThunderlordAudioSettings
    {
        [Tooltip("Thunderlord step and roar audio source")]
        public AudioSource AudioSource;
        [Tooltip("Thunderlord first step clip")]
        public AudioClip StepClipOne;
        [Tooltip("Thunderlord second step clip")]
        public AudioClip StepClipTwo;
        [Tooltip("Thunderlord third step clip")]
        public AudioClip StepClipThree;
        [Tooltip("Thunderlord anticipation audio source")]
        public AudioSource AnticipationSource;
        [Tooltip("Thunderlord anticipation clip")]
        public AudioClip AnticipationClip;
        [Tooltip("Thunderlord roar thunder library")]
        public ThunderlordRoarThunderLibrary RoarLibrary;
        [Tooltip("Roar shockwave sphere collider")]
        public SphereCollider ShockwaveCollider;
        [Tooltip("Roar shockwave whoosh source")]
        public AudioSource ShockwaveAudioSource;
        [Tooltip("Thunderlord roar clips")]
        public AudioClip[] RoarClips = [];
    }

    /// <summary>
    /// One instability and chance pair, matching the shape of the parallel item roll arrays.
    /// </summary>
    [Serializable]
    internal class TemporalRollSettings
    {
        public float Instability;
        public float Chance;
    }

    /// <summary>
    /// Passed to ItemEffectHelpers.Initialise in Awake. The default curve is linear from (0, 0) to
    /// (1, 1), so it returns its input unchanged.
    /// </summary>
    [Serializable]
    internal class ItemEffectSettings
    {
        [Tooltip("Opaque item effect material")]
        public Material OpaqueMaterial;
        [Tooltip("Transparent item effect material")]
        public Material TransparentMaterial;
        [Tooltip("Temporal item status audio clip")]
        public AudioClip StatusClip;
        [Tooltip("Rustic item color")]
        public Color RustColor = new(0.62f, 0.24f, 0.07f, 1f);
        [Tooltip("Temporal item glow color")]
        public Color TemporalGlowColor = new(0.15294118f, 0.8431373f, 0.6509804f, 1f);
        [Tooltip("Item visual progress curve")]
        public AnimationCurve VisualProgressCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// The constraint, prefab and material are copied onto rustLightningManager in Awake. OnEnable
    /// replaces the colors from the config palette.
    /// </summary>
    [Serializable]
    internal class RustLightningSettings
    {
        [Tooltip("Position Constraint used to follow the local camera")]
        public PositionConstraint PositionConstraint;
        [Tooltip("Rust lightning bolt prefab")]
        public RustLightningBolt BoltPrefab;
        [Tooltip("Rust lightning material")]
        public Material Material;
        [Tooltip("Rust lightning base color")]
        public Color BaseColor = new(0.28f, 0.09f, 0.025f, 1f);
        [Tooltip("Rust lightning emission color")]
        public Color EmissionColor = new(0.21698111f, 0.07058923f, 0.013305452f, 1f);
    }

    /// <summary>
    /// Its shader is assigned to ScreenWarp.screenWarpShader in Awake.
    /// </summary>
    [Serializable]
    internal class ScreenWarpSettings
    {
        [Tooltip("Shader used by the temporal screen warp custom pass")]
        public Shader Shader;
    }

    /// <summary>
    /// Registered on the client feed. Each level it receives goes to background audio, visual
    /// volume, rust decals and sky gears, and also to pitch and entity glitch when those config
    /// options are on.
    /// </summary>
    private class ClientInstabilityReceiver : ITemporalInstability
    {
        private readonly TemporalStorm owner;

        internal ClientInstabilityReceiver(TemporalStorm owner)
        {
            this.owner = owner;
        }

        public void SetTemporalInstabilityLevel(float value)
        {
            Helpers.AudioHelpers.SetTemporalInstabilityLevel(Helpers.AudioHelpers.state, value);
            Helpers.ScreenEffectsHelpers.SetTemporalInstabilityLevel(Helpers.ScreenEffectsHelpers.visualState, value);
            Helpers.ScreenEffectsHelpers.SetTemporalInstabilityLevel(Helpers.ScreenEffectsHelpers.rustDecalState, value);
            // Both options are read on every call, so turning one on mid-round starts updates
            // without a restart.
            if (ConfigManager.AudioPitchingEnabled.Value)
                Helpers.AudioHelpers.pitchState.SetTemporalInstabilityLevel(value);
            if (ConfigManager.EntityGlitchEnabled.Value)
                Helpers.ScreenEffectsHelpers.EntityGlitchState.SetTemporalInstabilityLevel(value);
            Helpers.ScreenEffectsHelpers.skyGearState.SetTemporalInstabilityLevel(value);
        }
    }

    /// <summary>
    /// Registered on the server feed. Each level it receives goes to the warning helpers and the
    /// hazard state.
    /// </summary>
    private class ServerInstabilityReceiver : ITemporalInstability
    {
        private readonly TemporalStorm owner;

        internal ServerInstabilityReceiver(TemporalStorm owner)
        {
            this.owner = owner;
        }

        public void SetTemporalInstabilityLevel(float value)
        {
            WarningHelpers.SetTemporalInstabilityLevel(WarningHelpers.state, value);
            HazardHelpers.state.SetTemporalInstabilityLevel(value);
        }
    }
}
