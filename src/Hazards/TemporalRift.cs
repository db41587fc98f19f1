/*
 * A networked hazard that, on the server, builds pools of spawnable enemies and rolls a power
 * budget. It spends that budget on timed enemy waves around its position, then closes and despawns
 * when the budget or the fitting candidates run out. The budget and remaining power are synced
 * through two network variables. Their change handlers drive the scan-node text, particle size,
 * visual height and trigger capsule size on every peer. Each peer also tracks whether its local
 * player is inside the bounds collider, ramping an instability addition and a camera shake while
 * that holds. All enabled rifts share a static list, and one of them, the timing owner, advances
 * shared shader counters and pushes them to every rift's renderers each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Dawn;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.Utils;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
using TemporalStormWeather.TemporalStormManagers.Runtime;

namespace TemporalStormWeather.Hazards;

/// <summary>
/// All active rifts share one set of shader counters so moving between
/// overlapping rifts does not make their visuals jump or reset.
/// </summary>
internal class TemporalRift : NetworkBehaviour, ITemporalInstability
{
  /// <summary>
  /// Per-frame chance that the shared counter jumps forward by up to CounterRandomJumpMaximum; at
  /// 60 frames per second that averages about 0.72 jumps a second.
  /// </summary>
  private const float CounterRandomJumpChance = 0.012f;
  private const float CounterRandomJumpMaximum = 20f;
  /// <summary>
  /// With these three values the smooth counter is 200 + sin(Time.time / 24) * 100, so it swings
  /// between 100 and 300 over about 150.8 seconds.
  /// </summary>
  private const float CounterSmoothBaseValue = 200f;
  private const float CounterSmoothAmplitude = 100f;
  private const float CounterSmoothMillisecondsDivisor = 24000f;
  private const float OpenSeconds = 0.5f;
  private const float EnemySpawnLightFlareSeconds = 0.15f;
  private const float EnemySpawnLightFadeSeconds = 0.3f;
  private const float EnemySpawnLightIntensity = 2700f;
  /// <summary>
  /// Local Y the visual mesh sits at when the particle scale is 0; ScaleParticles lerps from here
  /// up to the position captured in Awake.
  /// </summary>
  private const float VisualClosedLocalY = 2.5f;
  private const int RiftRandomSeedOffset = 8008135;

  /// <summary>
  /// These renderers receive the rift index and the shared counters through a property block, not
  /// through their materials.
  /// </summary>
  [SerializeField] private Renderer[] temporalStormRiftRenderers = Array.Empty<Renderer>();
  [SerializeField] private Renderer[] temporalStormGalaxyRenderers = Array.Empty<Renderer>();

  private static readonly int RiftIndexPropertyId = Shader.PropertyToID("_RiftIndex");
  private static readonly int CounterPropertyId = Shader.PropertyToID("_Counter");
  private static readonly int CounterSmoothPropertyId = Shader.PropertyToID("_CounterSmooth");
  /// <summary>
  /// Filled in OnEnable and emptied in OnDisable; DriveSharedShaderTiming walks it each frame to
  /// push the shared values to every rift.
  /// </summary>
  private static readonly List<TemporalRift> activeRifts = new List<TemporalRift>();
  /// <summary>
  /// Only this rift's coroutine advances the shared counters; when it is disabled, ownership passes
  /// to the first remaining entry of activeRifts.
  /// </summary>
  private static TemporalRift shaderTimingOwner;
  private static Coroutine sharedShaderTimeCoroutine;
  private static float sharedShaderCounter;
  private static float sharedShaderCounterSmooth = CounterSmoothBaseValue;
  /// <summary>
  /// Kept in 1..4096 and wraps: the rift that takes index 4096 leaves the counter at 1 for the next
  /// one.
  /// </summary>
  private static int nextShaderRiftIndex = 1;
  /// <summary>
  /// Read for the seed and then post-incremented into riftNumber within the same OnNetworkSpawn
  /// call, so the seed and the log number use the same value.
  /// </summary>
  internal static int nextDebugRiftNumber = 1;
  /// <summary>
  /// These settings are copied from config once in OnNetworkSpawn on the server, so a rift keeps
  /// the values it spawned with.
  /// </summary>
  private bool skipDisabledEnemies;
  private bool respectEnemyMaxCount;
  private bool useCurrentMoonEnemyList;
  private bool unrestrictEnemySpawns;
  private float locustSwarmChance;
  private int minimumLocustWaveSize;
  private int maximumLocustWaveSize;
  private float minimumEnemyPowerBudget;
  private float maximumEnemyPowerBudget;
  private string insideEnemyBlacklist;
  private string outsideEnemyBlacklist;
  [Header("Client Instability Gain")]
  [SerializeField]
  private AnimationCurve clientInstabilityGainCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
  /// <summary>
  /// The addition stays at 0 for 0.6 seconds after the player enters, then climbs to its maximum
  /// over the next 3 seconds.
  /// </summary>
  private const float ClientInstabilityGainDelaySeconds = 0.6f;
  private const float ClientInstabilityGainDurationSeconds = 3f;
  private const float MaximumClientInstabilityAddition = 100f;
  [Header("Client Screen Shake")]
  [SerializeField]
  private AnimationCurve screenShakeInstabilityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
  private const float MaximumScreenShakeMagnitude = 0.085f;
  private const float ScreenShakeSmoothSeconds = 0.75f;
  private const float ScreenShakeFrequency = 24f;
  [Header("Particle Scale")]
  [SerializeField] private GameObject[] particleScaleObjects = Array.Empty<GameObject>();
  private const float MinimumParticleScale = 0.3f;
  private const float ParticleScaleSmoothSeconds = 0.75f;
  [SerializeField]
  private AnimationCurve powerScaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
  private const float CloseSeconds = 1.5f;
  [SerializeField]
  private AnimationCurve closeScaleCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
  [Header("Enemy Wave Timing")]
  [SerializeField]
  private AnimationCurve firstWaveDelayCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
  [SerializeField]
  private AnimationCurve waveIntervalCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
  /// <summary>
  /// Instability the local copy must reach before each locust kind can be picked; regular pool
  /// entries keep a minimum of 0.
  /// </summary>
  private const float LocustStartInstability = 40f;
  private const float CorruptLocustStartInstability = 60f;
  private const float SawbladeLocustStartInstability = 80f;
  private const float RegularEnemyWavesStartInstability = 50f;
  private const float EnemyWavesFullInstability = 100f;
  private const float FirstWaveDelayAtFullInstabilitySeconds = 12f;
  private const float FirstWaveDelayAtStartingInstabilitySeconds = 27f;
  private const float WaveIntervalAtFullInstabilitySeconds = 12f;
  private const float WaveIntervalAtStartingInstabilitySeconds = 27f;
  /// <summary>
  /// Passed as the search size to the round manager's nav-mesh position lookup around the rift.
  /// </summary>
  private const float EnemyWaveRadius = 4f;
  [Header("Rift Budget")]
  [SerializeField]
  private AnimationCurve enemyPowerBudgetCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
  [Header("Trigger")]
  [SerializeField]
  internal Collider boundsCollider;
  [Header("Visual Randomisation")]
  [SerializeField]
  private GameObject visual;
  [Header("Audio")]
  [SerializeField]
  private AudioSource riftAudioSource;
  [SerializeField]
  private AudioSource closeAudioSource;
  [SerializeField]
  private AudioClip closeAudioClip;
  [SerializeField]
  private AudioClip enemySpawnClip;

  /// <summary>
  /// Gathers the four clips in use; the two source clips are read each time the property is
  /// accessed.
  /// </summary>
  internal AudioClip[] AudioClips =>
  [
    closeAudioClip,
        enemySpawnClip,
        riftAudioSource.clip,
        closeAudioSource.clip
    ];

  [Header("Light")]
  [SerializeField]
  private Light riftLight;

  /// <summary>
  /// A pool entry. Locust entries set IgnoreRiftConfigs, which lets them skip the disabled and
  /// max-count checks in EnemyFitsWave.
  /// </summary>
  private class RiftEnemy
  {
    public EnemyType EnemyType;
    public float MinimumInstability;
    public bool IgnoreRiftConfigs;
  }

  /// <summary>
  /// Filled only on the server in OnNetworkSpawn and cleared by StopEnemyWaves.
  /// </summary>
  private readonly List<RiftEnemy> regularEnemyPool = [];
  private readonly List<RiftEnemy> locustEnemyPool = [];
  /// <summary>
  /// Scratch list, refilled for every enemy picked in SpawnEnemyWave.
  /// </summary>
  private readonly List<RiftEnemy> waveCandidates = [];
  private bool localPlayerInside;
  private float clientInstabilityAddition;
  private float screenShakeMagnitude;
  /// <summary>
  /// One block serves every renderer; PushShaderValues clears it after each renderer.
  /// </summary>
  private MaterialPropertyBlock shaderPropertyBlock;
  private int shaderRiftIndex;
  private ScanNodeProperties scanNodeProperties;
  private float initialAudioVolume;
  private float initialLightIntensity;
  private System.Random riftRandom;
  private bool weatherActive;
  private bool enemyWavesActive;
  /// <summary>
  /// The server writes both values and every peer redraws from them in the change handlers.
  /// </summary>
  private readonly NetworkVariable<float> syncedEnemyPowerBudget = new NetworkVariable<float>();
  private readonly NetworkVariable<float> syncedRemainingEnemyPower = new NetworkVariable<float>();
  internal TemporalRiftSpawnLocation spawnLocation;
  internal RiftPlacement placement;
  /// <summary>
  /// serverClosing makes CloseAndDespawn run once per rift; IsClosing does the same for the close
  /// animation on each peer.
  /// </summary>
  private bool serverClosing;
  internal bool IsClosing { get; private set; }
  /// <summary>
  /// The theme is decided once per rift, on the first wave where a locust fits or regular waves are
  /// allowed.
  /// </summary>
  private bool enemyThemeChosen;
  private bool locustSwarmTheme;
  private float usedEnemyPower;
  /// <summary>
  /// Holds the server's rolled budget; on clients it follows the synced value through
  /// OnEnemyPowerBudgetChanged.
  /// </summary>
  private float enemyPowerBudget;
  /// <summary>
  /// Gates locust minimums, the 50 threshold for regular waves, and the wave-delay pressure.
  /// </summary>
  private float instabilityLevel;
  private int riftNumber;
  /// <summary>
  /// Last applied scale; the open, close and resize transitions all start from it.
  /// </summary>
  private float particleScale = 1f;
  private Vector3[] particleBaseLocalScales = Array.Empty<Vector3>();
  private Vector3 visualOpenLocalPosition;
  /// <summary>
  /// Baseline capsule size from Awake, multiplied by particleScale in ScaleParticles.
  /// </summary>
  private float boundsCapsuleColliderRadius;
  private float boundsCapsuleColliderHeight;
  private Coroutine instabilityCoroutine;
  private Coroutine screenShakeCoroutine;
  private Coroutine particleScaleCoroutine;
  private Coroutine enemySpawnLightCoroutine;
  private Coroutine enemyWaveCoroutine;
  private LocalPlayerTrigger localPlayerTrigger;
  private CapsuleCollider boundsCapsuleCollider;
  private Coroutine closeCoroutine;

  /// <summary>
  /// Captures the baseline values later animations scale from: audio volume, light intensity,
  /// visual position, capsule size and particle scales. It then takes a shader index and pushes the
  /// initial shader values.
  /// </summary>
  private void Awake()
  {
    shaderPropertyBlock = new MaterialPropertyBlock();
    scanNodeProperties = GetComponentInChildren<ScanNodeProperties>(true);
    sharedShaderCounterSmooth = CounterSmoothBaseValue;
    initialAudioVolume = riftAudioSource.volume;
    initialLightIntensity = riftLight.intensity;

    visualOpenLocalPosition = visual.transform.localPosition;
    // Only a capsule collider gets resized; any other collider type keeps its size.
    boundsCapsuleCollider = boundsCollider as CapsuleCollider;
    if (boundsCapsuleCollider != null)
    {
      boundsCapsuleColliderRadius = boundsCapsuleCollider.radius;
      boundsCapsuleColliderHeight = boundsCapsuleCollider.height;
    }
    particleBaseLocalScales = new Vector3[particleScaleObjects.Length];
    for (int i = 0; i < particleScaleObjects.Length; i++)
      particleBaseLocalScales[i] = particleScaleObjects[i].transform.localScale;

    // An out-of-range counter is reset before use so the assigned index is always within 1..4096.
    if (nextShaderRiftIndex is < 1 or > 4096)
      nextShaderRiftIndex = 1;
    shaderRiftIndex = nextShaderRiftIndex++;
    if (nextShaderRiftIndex > 4096)
      nextShaderRiftIndex = 1;

    PushShaderValues();
  }

  public override void OnNetworkSpawn()
  {
    // Clients take this path, and so does a server without a RoundManager. They subscribe to the
    // synced values and show their current state instead of rolling anything.
    if (!IsServer || RoundManager.Instance == null)
    {
      syncedEnemyPowerBudget.OnValueChanged += OnEnemyPowerBudgetChanged;
      syncedRemainingEnemyPower.OnValueChanged += OnRemainingEnemyPowerChanged;
      // The budget is clamped to zero or above before display, and the first draw is instant so
      // the open animation grows toward the right size.
      SetPowerVisuals(
          Mathf.Max(0f, syncedEnemyPowerBudget.Value),
          syncedRemainingEnemyPower.Value,
          true);
      // Particles and light drop to zero and grow back to the scale SetPowerVisuals has just
      // applied.
      BeginPowerOpen();
      return;
    }

    // Seeding from the map seed plus a fixed offset and the rift's number in the round gives each
    // rift its own sequence of budgets, themes and positions, the same again for the same map seed.
    int seed = StartOfRound.Instance.randomMapSeed + RiftRandomSeedOffset + nextDebugRiftNumber;
    riftRandom = new System.Random(seed);
    // The server-side wave state is reset before the pools and budget are built.
    usedEnemyPower = 0f;
    serverClosing = false;
    enemyWavesActive = true;
    enemyThemeChosen = false;
    locustSwarmTheme = false;
    skipDisabledEnemies = ConfigManager.TemporalRiftSkipDisabledEnemies.Value;
    respectEnemyMaxCount = ConfigManager.TemporalRiftRespectEnemyMaxCount.Value;
    useCurrentMoonEnemyList = ConfigManager.TemporalRiftUseCurrentMoonEnemyList.Value;
    unrestrictEnemySpawns = ConfigManager.TemporalRiftUnrestrictEnemySpawns.Value;
    locustSwarmChance = ConfigManager.TemporalRiftLocustSwarmChance.Value;
    minimumLocustWaveSize = ConfigManager.TemporalRiftMinimumLocustWaveSize.Value;
    maximumLocustWaveSize = ConfigManager.TemporalRiftMaximumLocustWaveSize.Value;
    minimumEnemyPowerBudget = ConfigManager.TemporalRiftMinimumEnemyPowerBudget.Value;
    maximumEnemyPowerBudget = ConfigManager.TemporalRiftMaximumEnemyPowerBudget.Value;
    insideEnemyBlacklist = ConfigManager.TemporalRiftInsideEnemyBlacklist.Value;
    outsideEnemyBlacklist = ConfigManager.TemporalRiftOutsideEnemyBlacklist.Value;
    TemporalInstabilityAPI.Register(this, TemporalInstabilityFeed.Server);
    // The rift is tracked here and removed again in OnNetworkDespawn.
    HazardHelpers.state.TrackRift(this);
    regularEnemyPool.Clear();
    locustEnemyPool.Clear();

    // Inside and outside rifts read separate blacklists of namespaced enemy keys.
    string blacklist = spawnLocation == TemporalRiftSpawnLocation.Outside
        ? outsideEnemyBlacklist
        : insideEnemyBlacklist;
    HashSet<NamespacedKey<DawnEnemyInfo>> blacklistedEnemies =
        DawnConfigUtils.ParseNamespacedKeySet<DawnEnemyInfo>(blacklist);
    SelectableLevel currentMoon = null;
    if (useCurrentMoonEnemyList)
    {
      SelectableLevel currentLevel = RoundManager.Instance.currentLevel;
      DawnMoonInfo currentMoonInfo = currentLevel.GetDawnInfo();
      // Without moon info this stays null, and the moon filter below then skips every regular
      // enemy.
      currentMoon = currentMoonInfo?.Level;
    }
    foreach (KeyValuePair<NamespacedKey<DawnEnemyInfo>, DawnEnemyInfo> entry in LethalContent.Enemies)
    {
      NamespacedKey<DawnEnemyInfo> key = entry.Key;
      DawnEnemyInfo enemyInfo = entry.Value;
      // Enemies tagged as unimplemented never enter either pool.
      if (enemyInfo.HasTag(NamespacedKey.From("lethal_company", "unimplemented")))
        continue;

      EnemyType enemyType = enemyInfo.EnemyType;
      if (enemyType == null)
        continue;

      // The three locust kinds are found by key and go to their own pool with an instability
      // threshold. They skip the blacklist, location and moon checks below.
      float? locustInstability = null;
      if (key.Equals(Keys.LocustEnemyInfo))
        locustInstability = LocustStartInstability;
      else if (key.Equals(Keys.CorruptLocustEnemyInfo))
        locustInstability = CorruptLocustStartInstability;
      else if (key.Equals(Keys.SawbladeLocustEnemyInfo))
        locustInstability = SawbladeLocustStartInstability;

      if (locustInstability.HasValue)
      {
        locustEnemyPool.Add(new RiftEnemy
        {
          EnemyType = enemyType,
          MinimumInstability = Utility.ClampInstability(locustInstability.Value),
          IgnoreRiftConfigs = true,
        });
        continue;
      }

      // When the StarlancerAIFix plugin is present and spawns are unrestricted, any of inside,
      // outside or daytime info qualifies. Otherwise outside rifts accept outside or daytime
      // enemies, and inside rifts accept only inside ones.
      bool hasSelectedLocationInfo = Plugin.hasStarlancerAIFix && unrestrictEnemySpawns
          ? enemyInfo.Inside != null || enemyInfo.Outside != null || enemyInfo.Daytime != null
          : spawnLocation == TemporalRiftSpawnLocation.Outside
              ? enemyInfo.Outside != null || enemyInfo.Daytime != null
              : enemyInfo.Inside != null;
      if (blacklistedEnemies.Contains(key) || !hasSelectedLocationInfo)
        continue;

      if (useCurrentMoonEnemyList)
      {
        if (currentMoon == null)
          continue;

        // The moon check uses the same split, testing the matching spawn lists of the current moon
        // by reference.
        bool currentMoonSpawnsEnemy = Plugin.hasStarlancerAIFix && unrestrictEnemySpawns
            ? MoonSpawnsEnemy(currentMoon.Enemies, enemyType)
                || MoonSpawnsEnemy(currentMoon.OutsideEnemies, enemyType)
                || MoonSpawnsEnemy(currentMoon.DaytimeEnemies, enemyType)
            : spawnLocation == TemporalRiftSpawnLocation.Outside
                ? MoonSpawnsEnemy(currentMoon.OutsideEnemies, enemyType)
                    || MoonSpawnsEnemy(currentMoon.DaytimeEnemies, enemyType)
                : MoonSpawnsEnemy(currentMoon.Enemies, enemyType);
        if (!currentMoonSpawnsEnemy)
          continue;
      }

      regularEnemyPool.Add(new RiftEnemy { EnemyType = enemyType });
    }

    riftNumber = nextDebugRiftNumber++;
    List<string> locustEnemyNames = [];
    List<string> normalEnemyNames = [];
    // Only enemies with power above 0 are logged, which are the only ones EnemyFitsWave can ever
    // pick.
    for (int i = 0; i < locustEnemyPool.Count; i++)
    {
      EnemyType enemyType = locustEnemyPool[i].EnemyType;
      if (enemyType.PowerLevel > 0f)
        locustEnemyNames.Add($"{enemyType.enemyName} {enemyType.PowerLevel:0.##} power");
    }
    for (int i = 0; i < regularEnemyPool.Count; i++)
    {
      EnemyType enemyType = regularEnemyPool[i].EnemyType;
      if (enemyType.PowerLevel > 0f)
        normalEnemyNames.Add($"{enemyType.enemyName} {enemyType.PowerLevel:0.##} power");
    }

    string normalPoolLocation = spawnLocation == TemporalRiftSpawnLocation.Outside ? "outside" : "inside";
    Log.Debug($"Temporal Rift #{riftNumber} Locust enemy pool: {(locustEnemyNames.Count == 0 ? "none" : string.Join(", ", locustEnemyNames))}");
    Log.Debug($"Temporal Rift #{riftNumber} {normalPoolLocation} enemy pool: {(normalEnemyNames.Count == 0 ? "none" : string.Join(", ", normalEnemyNames))}");

    // A negative minimum becomes 0, and a maximum below the minimum collapses to it. For example,
    // min 10, max 30 and a roll of 0.5 through the linear default curve give a budget of 20.
    float lowestPowerBudget = Mathf.Max(0f, minimumEnemyPowerBudget);
    float highestPowerBudget = Mathf.Max(lowestPowerBudget, maximumEnemyPowerBudget);
    float powerBudgetRoll = (float)riftRandom.NextDouble();
    float adjustedPowerBudgetRoll = Mathf.Clamp01(enemyPowerBudgetCurve.Evaluate(powerBudgetRoll));
    enemyPowerBudget = Mathf.Lerp(lowestPowerBudget, highestPowerBudget, adjustedPowerBudgetRoll);
    // Both synced values start at the full budget, so the scan node first reads "Power: 20 / 20".
    syncedEnemyPowerBudget.Value = enemyPowerBudget;
    syncedRemainingEnemyPower.Value = enemyPowerBudget;
    // The handlers are subscribed after the initial writes, so those writes do not reach them
    // here; the server calls SetPowerVisuals directly instead.
    syncedEnemyPowerBudget.OnValueChanged += OnEnemyPowerBudgetChanged;
    syncedRemainingEnemyPower.OnValueChanged += OnRemainingEnemyPowerChanged;
    SetPowerVisuals(enemyPowerBudget, enemyPowerBudget, true);
    BeginPowerOpen();
    Log.Debug($"Temporal Rift #{riftNumber} spawned {(spawnLocation == TemporalRiftSpawnLocation.Outside ? "outside" : "inside")} with {enemyPowerBudget:0.##} power");

    // Waves run only on the server; clients see their effects through RPCs and the synced power.
    CoroutineTools.Start(this, ref enemyWaveCoroutine, StartEnemyWaves());
  }

  /// <summary>
  /// Runs on every peer. StopEnemyWaves returns at once on clients, because only the server path
  /// sets enemyWavesActive.
  /// </summary>
  public override void OnNetworkDespawn()
  {
    HazardHelpers.state.RemoveRift(this);
    syncedEnemyPowerBudget.OnValueChanged -= OnEnemyPowerBudgetChanged;
    syncedRemainingEnemyPower.OnValueChanged -= OnRemainingEnemyPowerChanged;
    StopEnemyWaves();
  }

  private void OnEnable()
  {
    // Without a RoundManager, weatherActive stays false, so OnDisable later skips its shared-state
    // cleanup.
    if (RoundManager.Instance == null)
      return;

    weatherActive = true;
    localPlayerTrigger = LocalPlayerTrigger.Arm(boundsCollider);
    if (localPlayerTrigger != null)
    {
      localPlayerTrigger.Entered += OnLocalPlayerEntered;
      localPlayerTrigger.Exited += OnLocalPlayerExited;
    }

    // The Contains check keeps a rift from being listed twice if OnEnable runs again.
    if (!activeRifts.Contains(this))
      activeRifts.Add(this);
    // The first rift enabled while no owner exists starts driving the shared shader timing.
    if (shaderTimingOwner == null)
    {
      shaderTimingOwner = this;
      CoroutineTools.Restart(this, ref sharedShaderTimeCoroutine, DriveSharedShaderTiming());
    }
    PushShaderValues();
    // ClosestPoint returns the queried point itself when it lies inside the collider. A near-zero
    // distance therefore means the local player already stands in the bounds, and the effects
    // start without waiting for a trigger event.
    Vector3 localPlayerPosition = GameNetworkManager.Instance.localPlayerController.transform.position;
    Vector3 closestSurfacePoint = boundsCollider.ClosestPoint(localPlayerPosition);
    localPlayerInside = (closestSurfacePoint - localPlayerPosition).sqrMagnitude < 0.0001f;
    if (localPlayerInside)
    {
      CoroutineTools.Restart(this, ref instabilityCoroutine, RampInstability());
      // A shake still fading out from an earlier visit is kept rather than restarted.
      if (screenShakeCoroutine == null)
        CoroutineTools.Start(this, ref screenShakeCoroutine, ShakeLocalCamera());
    }
  }

  /// <summary>
  /// Unhooking the trigger, stopping waves and clearing the screen offset always happen. The
  /// shared-list and coroutine cleanup below runs only if OnEnable got past its guard.
  /// </summary>
  private void OnDisable()
  {
    if (localPlayerTrigger != null)
    {
      localPlayerTrigger.Entered -= OnLocalPlayerEntered;
      localPlayerTrigger.Exited -= OnLocalPlayerExited;
      localPlayerTrigger = null;
    }
    StopEnemyWaves();
    ScreenEffectsHelpers.ClearRift();

    if (!weatherActive)
      return;
    weatherActive = false;
    activeRifts.Remove(this);
    // Ownership moves to the first remaining rift, and the coroutine is started on that rift so it
    // keeps running after this one is disabled.
    if (shaderTimingOwner == this)
    {
      CoroutineTools.Stop(this, ref sharedShaderTimeCoroutine);
      shaderTimingOwner = null;
      if (activeRifts.Count > 0)
      {
        shaderTimingOwner = activeRifts[0];
        CoroutineTools.Restart(
            shaderTimingOwner,
            ref sharedShaderTimeCoroutine,
            shaderTimingOwner.DriveSharedShaderTiming());
      }
    }
    CoroutineTools.Stop(this, ref instabilityCoroutine);
    CoroutineTools.Stop(this, ref screenShakeCoroutine);
    CoroutineTools.Stop(this, ref particleScaleCoroutine);
    CoroutineTools.Stop(this, ref enemySpawnLightCoroutine);
    // The local player's instability addition from this rift is withdrawn, and the local effect
    // state is reset for a later enable.
    TemporalInstabilityAPI.ClearClientInstabilityAddition(this);
    clientInstabilityAddition = 0f;
    screenShakeMagnitude = 0f;
    localPlayerInside = false;
  }

  public void SetTemporalInstabilityLevel(float value)
  {
    // Stored clamped; every later threshold comparison uses this clamped value.
    instabilityLevel = Utility.ClampInstability(value);
  }

  /// <summary>
  /// Server-only and once per rift: it stops the wave loop, tells every peer to animate the close,
  /// and despawns after the close delay.
  /// </summary>
  internal void CloseAndDespawn()
  {
    if (!IsServer || serverClosing)
      return;

    serverClosing = true;
    CoroutineTools.Stop(this, ref enemyWaveCoroutine);
    BeginRiftCloseRpc();
    CoroutineTools.Start(this, ref closeCoroutine, DespawnAfterClose());
  }

  /// <summary>
  /// Shows remaining over starting power and sizes the particles from it. For example, starting 20
  /// and remaining 10 with a linear curve give InverseLerp(1, 20, 10) ≈ 0.47 and a scale of about
  /// 0.63. A budget of 1 or less gives progress 0 and the 0.3 minimum scale.
  /// </summary>
  private void SetPowerVisuals(float newStartingPower, float newRemainingPower, bool instant)
  {
    // A power update clears IsClosing, so BeginPowerClose can run again afterwards.
    IsClosing = false;

    // Every rift role uses full volume; only particle scaling is responsive.
    riftAudioSource.volume = initialAudioVolume;

    float startingPower = Mathf.Max(0f, newStartingPower);
    float safeMaximumPower = Mathf.Max(1f, startingPower);
    float displayedPower = Mathf.Clamp(newRemainingPower, 0f, startingPower);
    scanNodeProperties.subText = $"Power: {displayedPower:0.##} / {startingPower:0.##}";

    float gaugeProgress = Mathf.InverseLerp(1f, safeMaximumPower, displayedPower);
    float adjustedGaugeProgress = Mathf.Clamp01(powerScaleCurve.Evaluate(gaugeProgress));
    float wantedParticleScale = Mathf.Lerp(MinimumParticleScale, 1f, adjustedGaugeProgress);
    // The instant path cancels any running transition and applies the scale at once; otherwise the
    // change eases over 0.75 seconds from the current scale.
    float seconds = instant ? 0f : ParticleScaleSmoothSeconds;
    if (seconds <= 0f)
    {
      CoroutineTools.Stop(this, ref particleScaleCoroutine);
      ScaleParticles(wantedParticleScale);
      return;
    }

    CoroutineTools.Restart(
        this,
        ref particleScaleCoroutine,
        ScaleParticleObjects(particleScale, wantedParticleScale, seconds, powerScaleCurve));
  }

  /// <summary>
  /// Keeps the scale SetPowerVisuals chose as the target, drops particles and light to zero, and
  /// grows both back over OpenSeconds, replacing any running particle coroutine.
  /// </summary>
  private void BeginPowerOpen()
  {
    float wantedParticleScale = particleScale;
    ScaleParticles(0f);
    riftLight.intensity = 0f;
    CoroutineTools.Restart(this, ref particleScaleCoroutine, OpenParticleObjects(wantedParticleScale));
  }

  /// <summary>
  /// It stops any spawn flare so it cannot fight the light fade, plays the close clip, and shrinks
  /// from the current scale.
  /// </summary>
  private void BeginPowerClose()
  {
    if (IsClosing)
      return;

    IsClosing = true;
    CoroutineTools.Stop(this, ref enemySpawnLightCoroutine);
    AudioTools.PlayOneShot(closeAudioSource, closeAudioClip);
    CoroutineTools.Restart(this, ref particleScaleCoroutine, CloseParticleObjects(particleScale));
  }

  /// <summary>
  /// Only the first call after the server path has run does any work. It unregisters the rift,
  /// stops the wave and despawn coroutines, and empties the pools, so a later wave has nothing to
  /// pick.
  /// </summary>
  private void StopEnemyWaves()
  {
    if (!enemyWavesActive)
      return;

    enemyWavesActive = false;
    TemporalInstabilityAPI.Unregister(this);
    CoroutineTools.Stop(this, ref enemyWaveCoroutine);
    CoroutineTools.Stop(this, ref closeCoroutine);
    waveCandidates.Clear();
    regularEnemyPool.Clear();
    locustEnemyPool.Clear();
    enemyThemeChosen = false;
    locustSwarmTheme = false;
  }

  /// <summary>
  /// With the linear default curves, pressure 0 waits 27 seconds, pressure 1 waits 12 seconds, and
  /// pressure 0.5 waits 19.5 seconds, both before the first wave and between waves.
  /// </summary>
  private IEnumerator StartEnemyWaves()
  {
    float wavePressure = EnemyWavePressure();
    yield return new WaitForSeconds(
        Mathf.Lerp(
          FirstWaveDelayAtStartingInstabilitySeconds,
          FirstWaveDelayAtFullInstabilitySeconds,
          Mathf.Clamp01(firstWaveDelayCurve.Evaluate(wavePressure))));

    // The loop ends when StopEnemyWaves clears the flag; CloseAndDespawn also stops this coroutine
    // directly.
    while (enemyWavesActive)
    {
      // Yielding the nested enumerator runs the whole wave, including its flare waits, before the
      // interval starts.
      yield return SpawnEnemyWave();

      wavePressure = EnemyWavePressure();
      yield return new WaitForSeconds(
          Mathf.Lerp(
            WaveIntervalAtStartingInstabilitySeconds,
            WaveIntervalAtFullInstabilitySeconds,
            Mathf.Clamp01(waveIntervalCurve.Evaluate(wavePressure))));
    }
  }

  /// <summary>
  /// One roll decides whether this rift is a swarm rift, then spawns either one
  /// regular enemy or a configured number of locust enemies in the new wave.
  /// </summary>
  private IEnumerator SpawnEnemyWave()
  {
    // With no budget left, the rift closes before any theme or enemy is chosen.
    float remainingPower = Mathf.Max(0f, enemyPowerBudget - usedEnemyPower);
    if (remainingPower <= 0f)
    {
      CloseAndDespawn();
      yield break;
    }

    if (!enemyThemeChosen)
    {
      float locustChance = Mathf.Clamp01(locustSwarmChance);
      bool canUseLocusts = false;
      for (int i = 0; i < locustEnemyPool.Count; i++)
      {
        if (EnemyFitsWave(locustEnemyPool[i], remainingPower))
        {
          canUseLocusts = true;
          break;
        }
      }

      // Returning here leaves the theme undecided, so the next wave checks again with the newer
      // instability.
      if (!canUseLocusts && instabilityLevel < RegularEnemyWavesStartInstability)
        yield break;

      enemyThemeChosen = true;
      // The locust theme needs a chance above 0, at least one fitting locust, and a roll within
      // the chance. For example, a chance of 0.25 and a roll of 0.2 pick locusts for the rest of
      // the rift's life.
      locustSwarmTheme = locustChance > 0f
          && canUseLocusts
          && riftRandom.NextDouble() <= locustChance;
      Log.Debug($"Temporal Rift #{riftNumber} selected {(locustSwarmTheme ? "locust" : "normal")} type");
    }

    // A regular-theme rift waits for instability 50 on every wave, not just the first.
    if (!locustSwarmTheme && instabilityLevel < RegularEnemyWavesStartInstability)
      yield break;

    // For example, min 3 and max 5 give Next(3, 6), which is 3 to 5 locusts. A min of 0 becomes 1,
    // and a max below the min becomes the min; regular waves always spawn one enemy.
    int minimumWaveSize = Mathf.Max(1, minimumLocustWaveSize);
    int maximumWaveSize = Mathf.Max(minimumWaveSize, maximumLocustWaveSize);
    int waveSize = locustSwarmTheme
        ? riftRandom.Next(minimumWaveSize, maximumWaveSize + 1)
        : 1;
    int waveIndex = 0;
    while (waveIndex < waveSize)
    {
      waveCandidates.Clear();
      // Remaining power is recomputed for each enemy, because the previous spawn in this wave
      // spent some of it.
      remainingPower = Mathf.Max(0f, enemyPowerBudget - usedEnemyPower);
      List<RiftEnemy> wavePool = locustSwarmTheme ? locustEnemyPool : regularEnemyPool;
      for (int i = 0; i < wavePool.Count; i++)
      {
        RiftEnemy riftEnemy = wavePool[i];
        if (EnemyFitsWave(riftEnemy, remainingPower))
          waveCandidates.Add(riftEnemy);
      }

      // Having no affordable candidate closes the rift, even if some power is left.
      if (waveCandidates.Count == 0)
      {
        CloseAndDespawn();
        yield break;
      }

      EnemyType enemyType = waveCandidates[riftRandom.Next(waveCandidates.Count)].EnemyType;
      int enemyLayerMask = RoundManager.Instance.GetLayermaskForEnemySizeLimit(enemyType, false, -1);
      Vector3 spawnPosition = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(
          transform.position,
          EnemyWaveRadius,
          default,
          riftRandom,
          enemyLayerMask,
          1f);
      // A failed nav-mesh search ends this wave without spending power; the loop tries again after
      // the next interval.
      if (!RoundManager.Instance.GotNavMeshPositionResult)
        yield break;

      float enemyYRotation = Utility.RandomRange(riftRandom, 0f, 360f);
      // The flare starts on every peer, and the spawn waits for its rise time so the enemy appears
      // at the light's peak.
      PlayEnemySpawnEffectsRpc();
      yield return new WaitForSeconds(EnemySpawnLightFlareSeconds);
      NetworkObjectReference spawnedEnemyReference = RoundManager.Instance.SpawnEnemyGameObject(
          spawnPosition,
          enemyYRotation,
          -1,
          enemyType);
      if (spawnedEnemyReference.TryGet(out NetworkObject spawnedEnemy))
      {
        if (!spawnedEnemy.TryGetComponent<EnemyAI>(out EnemyAI spawnedEnemyAi))
          spawnedEnemyAi = spawnedEnemy.GetComponentInChildren<EnemyAI>();

        if (spawnedEnemyAi != null)
        {
          // Power is counted only once the spawned object has an EnemyAI; negative power levels
          // add nothing.
          usedEnemyPower += Mathf.Max(0f, enemyType.PowerLevel);
          remainingPower = Mathf.Max(0f, enemyPowerBudget - usedEnemyPower);
          // Writing the synced value makes every peer animate the new remaining power.
          syncedRemainingEnemyPower.Value = remainingPower;
          Log.Debug($"Temporal Rift #{riftNumber} spawned {enemyType.enemyName}; {remainingPower:0.##} of {enemyPowerBudget:0.##} power remaining");
          if (remainingPower <= 0f)
          {
            CloseAndDespawn();
            yield break;
          }
        }
        else
        {
          Log.Warn($"Rift enemy {enemyType.enemyName} spawned without an EnemyAI component");
          yield break;
        }
      }
      else
      {
        Log.Warn($"Rift enemy {enemyType.enemyName} did not return a NetworkObject");
        yield break;
      }

      waveIndex++;
    }
  }

  /// <summary>
  /// Matches by EnemyType reference, so only the exact asset listed on the moon counts.
  /// </summary>
  private static bool MoonSpawnsEnemy(List<SpawnableEnemyWithRarity> spawnableEnemies, EnemyType enemyType)
  {
    for (int i = 0; i < spawnableEnemies.Count; i++)
    {
      if (spawnableEnemies[i].enemyType == enemyType)
        return true;
    }

    return false;
  }

  /// <summary>
  /// The enemy fits when the instability threshold is met, the config checks pass (locusts skip
  /// them), and its power is above 0 and affordable. For example, 2 power left excludes a power-3
  /// enemy. Because power must be above 0, every spawn lowers the remaining budget.
  /// </summary>
  private bool EnemyFitsWave(RiftEnemy riftEnemy, float remainingPower)
  {
    EnemyType enemyType = riftEnemy.EnemyType;
    return instabilityLevel >= riftEnemy.MinimumInstability
        && (riftEnemy.IgnoreRiftConfigs || !skipDisabledEnemies || !enemyType.spawningDisabled)
        && (riftEnemy.IgnoreRiftConfigs || !respectEnemyMaxCount || enemyType.numberSpawned < enemyType.MaxCount)
        && enemyType.PowerLevel > 0f
        && enemyType.PowerLevel <= remainingPower;
  }

  private void OnEnemyPowerBudgetChanged(float previousPower, float currentPower)
  {
    // Keeps the local copy in step and redraws at once, since a budget change has no transition.
    enemyPowerBudget = Mathf.Max(0f, currentPower);
    SetPowerVisuals(
        Mathf.Max(0f, syncedEnemyPowerBudget.Value),
        syncedRemainingEnemyPower.Value,
        true);
  }

  private void OnRemainingEnemyPowerChanged(float previousPower, float currentPower)
  {
    // Remaining-power drops animate over ParticleScaleSmoothSeconds instead of snapping.
    SetPowerVisuals(
        Mathf.Max(0f, syncedEnemyPowerBudget.Value),
        currentPower,
        false);
  }

  #pragma warning disable IDE1006
  [Rpc(SendTo.ClientsAndHost)]
  #pragma warning restore IDE1006
  private void BeginRiftCloseRpc()
  {
    // A peer that is no longer networking skips the close animation.
    if (NetworkManager == null || !NetworkManager.IsListening)
      return;

    BeginPowerClose();
  }

  #pragma warning disable IDE1006
  [Rpc(SendTo.ClientsAndHost)]
  #pragma warning restore IDE1006
  private void PlayEnemySpawnEffectsRpc()
  {
    if (NetworkManager == null || !NetworkManager.IsListening)
      return;

    // Restarting means overlapping spawns start a fresh flare from the current intensity.
    CoroutineTools.Restart(this, ref enemySpawnLightCoroutine, PulseEnemySpawnLight());
  }

  private IEnumerator DespawnAfterClose()
  {
    // Waits for the longer of the close animation and the close clip; for example, a 2.3 second
    // clip gives a 2.3 second wait.
    yield return new WaitForSeconds(Mathf.Max(CloseSeconds, closeAudioClip.length));
    if (NetworkObject.IsSpawned)
      NetworkObject.Despawn();
    closeCoroutine = null;
  }

  /// <summary>
  /// Undecided or regular rifts measure pressure from 50. Locust rifts measure it from their lowest
  /// locust threshold, which is 40 when the plain locust is in the pool.
  /// </summary>
  private float EnemyWavePressure()
  {
    float minimum = RegularEnemyWavesStartInstability;
    if (enemyThemeChosen && locustSwarmTheme && locustEnemyPool.Count > 0)
    {
      minimum = locustEnemyPool[0].MinimumInstability;
      for (int i = 1; i < locustEnemyPool.Count; i++)
        minimum = Mathf.Min(minimum, locustEnemyPool[i].MinimumInstability);
    }

    return Utility.InstabilityProgress(instabilityLevel, minimum, EnemyWavesFullInstability);
  }

  /// <summary>
  /// The loop ends when ownership moves to another rift or no rift is active; it adds frame time
  /// plus occasional random jumps.
  /// </summary>
  private IEnumerator DriveSharedShaderTiming()
  {
    while (shaderTimingOwner == this && activeRifts.Count > 0)
    {
      sharedShaderCounter += Time.deltaTime;
      if (Random.value < CounterRandomJumpChance)
        sharedShaderCounter += CounterRandomJumpMaximum * Random.value;
      sharedShaderCounterSmooth = CounterSmoothBaseValue
          + Mathf.Sin(Time.time * 1000f / CounterSmoothMillisecondsDivisor) * CounterSmoothAmplitude;

      // Each rift keeps its own visual number, but all rifts receive the same
      // elapsed time. This preserves visual variety without per-rift timing jumps.
      for (int i = 0; i < activeRifts.Count; i++)
        activeRifts[i].PushShaderValues();

      // The counter wraps at 200π, so it stays bounded.
      sharedShaderCounter = Mathf.Repeat(
          sharedShaderCounter,
          Mathf.PI * 2f * 100f);
      yield return null;
    }

    sharedShaderTimeCoroutine = null;
  }

  private void PushShaderValues()
  {
    PushShaderValues(temporalStormRiftRenderers);
    PushShaderValues(temporalStormGalaxyRenderers);
  }

  private void PushShaderValues(Renderer[] renderers)
  {
    for (int i = 0; i < renderers.Length; i++)
    {
      // Reading the renderer's block first keeps any other properties already set on it. Clearing
      // afterwards stops the next renderer from inheriting them.
      renderers[i].GetPropertyBlock(shaderPropertyBlock);
      shaderPropertyBlock.SetFloat(RiftIndexPropertyId, shaderRiftIndex);
      shaderPropertyBlock.SetFloat(CounterPropertyId, sharedShaderCounter);
      shaderPropertyBlock.SetFloat(CounterSmoothPropertyId, sharedShaderCounterSmooth);
      renderers[i].SetPropertyBlock(shaderPropertyBlock);
      shaderPropertyBlock.Clear();
    }
  }

  private void OnLocalPlayerEntered(Collider other)
  {
    // Repeated enter events while already inside are ignored, as are events before OnEnable has
    // finished.
    if (!weatherActive || localPlayerInside)
      return;

    localPlayerInside = true;
    CoroutineTools.Restart(this, ref instabilityCoroutine, RampInstability());
    if (screenShakeCoroutine == null)
      CoroutineTools.Start(this, ref screenShakeCoroutine, ShakeLocalCamera());
  }

  private void OnLocalPlayerExited(Collider other)
  {
    if (!weatherActive || !localPlayerInside)
      return;

    localPlayerInside = false;

    // Leaving drops the instability addition at once, but the shake is left running so it can fade
    // out by itself.
    CoroutineTools.Stop(this, ref instabilityCoroutine);
    TemporalInstabilityAPI.ClearClientInstabilityAddition(this);
    clientInstabilityAddition = 0f;
  }

  /// <summary>
  /// Reports 0 at first, then after the delay ramps toward 100 along the curve. With the default
  /// ease curve, 1.5 seconds into the ramp gives 50; the end value is set from the curve at 1.
  /// </summary>
  private IEnumerator RampInstability()
  {
    clientInstabilityAddition = 0f;
    TemporalInstabilityAPI.SetClientInstabilityAddition(this, clientInstabilityAddition);
    yield return new WaitForSeconds(ClientInstabilityGainDelaySeconds);

    float elapsedSeconds = 0f;

    while (localPlayerInside && elapsedSeconds < ClientInstabilityGainDurationSeconds)
    {
      elapsedSeconds += Time.deltaTime;
      float progress = Mathf.Clamp01(elapsedSeconds / ClientInstabilityGainDurationSeconds);
      float adjustedProgress = Mathf.Clamp01(clientInstabilityGainCurve.Evaluate(progress));
      clientInstabilityAddition = MaximumClientInstabilityAddition * adjustedProgress;
      TemporalInstabilityAPI.SetClientInstabilityAddition(this, clientInstabilityAddition);
      yield return null;
    }

    clientInstabilityAddition = MaximumClientInstabilityAddition
        * Mathf.Clamp01(clientInstabilityGainCurve.Evaluate(1f));
    TemporalInstabilityAPI.SetClientInstabilityAddition(this, clientInstabilityAddition);
    instabilityCoroutine = null;
  }

  /// <summary>
  /// Runs while the player is inside and keeps running after they leave until the magnitude has
  /// eased to 0. It then clears the screen offset and marks itself finished.
  /// </summary>
  private IEnumerator ShakeLocalCamera()
  {
    float noiseTime = 0f;
    float seedX = Random.value * 100f;
    float seedY = Random.value * 100f;

    while (localPlayerInside || screenShakeMagnitude > 0f)
    {
      float wantedMagnitude = 0f;
      if (localPlayerInside &&
          TemporalInstabilityAPI.GetClientInstabilityLevel(out float displayedInstability))
      {
        float instabilityProgress = Utility.InstabilityProgress(displayedInstability, 0f, 100f);
        wantedMagnitude = MaximumScreenShakeMagnitude
            * Mathf.Clamp01(screenShakeInstabilityCurve.Evaluate(instabilityProgress));
      }

      // The step is at least the full magnitude spread over 0.75 seconds. At 60 frames per second
      // that is about 0.0019 a frame, so a full swing takes about 0.75 seconds.
      float smoothedShakeChange = Mathf.Max(MaximumScreenShakeMagnitude, screenShakeMagnitude)
          * Time.deltaTime
          / Mathf.Max(0.01f, ScreenShakeSmoothSeconds);
      screenShakeMagnitude = Mathf.MoveTowards(
          screenShakeMagnitude,
          wantedMagnitude,
          smoothedShakeChange);
      // Tiny leftover magnitudes snap to 0 once the player is out, so the loop can end.
      if (!localPlayerInside && screenShakeMagnitude < 0.0001f)
        screenShakeMagnitude = 0f;

      noiseTime += Time.deltaTime * ScreenShakeFrequency;
      // Two Perlin samples with different random seeds give independent X and Y jitter, shifted to
      // center on zero and scaled by the current magnitude.
      float offsetX = (Mathf.PerlinNoise(seedX, noiseTime) * 2f - 1f) * screenShakeMagnitude;
      float offsetY = (Mathf.PerlinNoise(seedY, noiseTime) * 2f - 1f) * screenShakeMagnitude;
      Vector3 screenOffset = new(offsetX, offsetY, 0f);
      ScreenEffectsHelpers.SetRift(screenOffset, screenShakeMagnitude);
      yield return null;
    }

    ScreenEffectsHelpers.ClearRift();
    screenShakeCoroutine = null;
  }

  /// <summary>
  /// Grows the particles and light linearly from zero over OpenSeconds, then sets the exact end
  /// values in case the last frame fell short.
  /// </summary>
  private IEnumerator OpenParticleObjects(float wantedScale)
  {
    float elapsedSeconds = 0f;

    while (elapsedSeconds < OpenSeconds)
    {
      elapsedSeconds += Time.deltaTime;
      float progress = Mathf.Clamp01(elapsedSeconds / OpenSeconds);
      ScaleParticles(Mathf.Lerp(0f, wantedScale, progress));
      riftLight.intensity = Mathf.Lerp(0f, initialLightIntensity, progress);
      yield return null;
    }

    ScaleParticles(wantedScale);
    riftLight.intensity = initialLightIntensity;
    particleScaleCoroutine = null;
  }

  /// <summary>
  /// Eases from startScale to wantedScale through scaleCurve, then applies wantedScale exactly and
  /// marks the coroutine finished.
  /// </summary>
  private IEnumerator ScaleParticleObjects(
      float startScale,
      float wantedScale,
      float seconds,
      AnimationCurve scaleCurve)
  {
    float elapsedSeconds = 0f;
    while (elapsedSeconds < seconds)
    {
      elapsedSeconds += Time.deltaTime;
      float time = Mathf.Clamp01(elapsedSeconds / seconds);
      float progress = Mathf.Clamp01(scaleCurve.Evaluate(time));
      ScaleParticles(Mathf.Lerp(startScale, wantedScale, progress));
      yield return null;
    }

    ScaleParticles(wantedScale);
    particleScaleCoroutine = null;
  }

  /// <summary>
  /// The close curve multiplies the scale, volume and light intensity captured at the start. The
  /// end values are then forced to zero and the loop audio is stopped, whatever the curve ends at.
  /// </summary>
  private IEnumerator CloseParticleObjects(float startScale)
  {
    float elapsedSeconds = 0f;
    float startVolume = riftAudioSource.volume;
    float startIntensity = riftLight.intensity;

    while (elapsedSeconds < CloseSeconds)
    {
      elapsedSeconds += Time.deltaTime;
      float time = Mathf.Clamp01(elapsedSeconds / CloseSeconds);
      float progress = Mathf.Clamp01(closeScaleCurve.Evaluate(time));
      ScaleParticles(startScale * progress);
      riftAudioSource.volume = startVolume * progress;
      riftLight.intensity = startIntensity * progress;
      yield return null;
    }

    ScaleParticles(0f);
    AudioTools.Stop(riftAudioSource, true);
    riftLight.intensity = 0f;
    particleScaleCoroutine = null;
  }

  /// <summary>
  /// The light rises to 2700 over 0.15 seconds, plays the spawn clip at the peak, and then fades
  /// back to the intensity captured in Awake over 0.3 seconds.
  /// </summary>
  private IEnumerator PulseEnemySpawnLight()
  {
    float elapsedSeconds = 0f;
    float startIntensity = riftLight.intensity;

    while (elapsedSeconds < EnemySpawnLightFlareSeconds)
    {
      elapsedSeconds += Time.deltaTime;
      float progress = Mathf.Clamp01(elapsedSeconds / EnemySpawnLightFlareSeconds);
      riftLight.intensity = Mathf.Lerp(
          startIntensity,
          EnemySpawnLightIntensity,
          progress);
      yield return null;
    }

    riftLight.intensity = EnemySpawnLightIntensity;
    AudioTools.PlayOneShot(closeAudioSource, enemySpawnClip);

    elapsedSeconds = 0f;
    while (elapsedSeconds < EnemySpawnLightFadeSeconds)
    {
      elapsedSeconds += Time.deltaTime;
      float progress = Mathf.Clamp01(elapsedSeconds / EnemySpawnLightFadeSeconds);
      riftLight.intensity = Mathf.Lerp(
          EnemySpawnLightIntensity,
          initialLightIntensity,
          progress);
      yield return null;
    }

    riftLight.intensity = initialLightIntensity;
    enemySpawnLightCoroutine = null;
  }

  private void ScaleParticles(float scaleAmount)
  {
    // Negative values clamp to 0; every scale-driven value below reads this stored scale.
    particleScale = Mathf.Max(0f, scaleAmount);

    // Base scales are mapped one-to-one.
    for (int i = 0; i < particleScaleObjects.Length; i++)
      particleScaleObjects[i].transform.localScale = particleBaseLocalScales[i] * particleScale;

    // Keep the entire visual mesh out of sight while the rift is closed, then
    // raise it as the particle objects grow back in.
    Vector3 localPosition = visualOpenLocalPosition;
    // The visual height follows the clamped scale. For example, at scale 0.5 with an open Y of
    // 0.5, the mesh sits at Y = 1.5.
    localPosition.y = Mathf.Lerp(
        VisualClosedLocalY,
        visualOpenLocalPosition.y,
        Mathf.Clamp01(particleScale));
    visual.transform.localPosition = localPosition;

    // Detection shrinks at the same rate as the visible objects, and returns
    // to its full baseline when the rift is fully open.
    if (boundsCapsuleCollider != null)
    {
      // The capsule shrinks with the particles, so at scale 0 the local player can no longer be
      // inside it.
      boundsCapsuleCollider.radius = boundsCapsuleColliderRadius * particleScale;
      boundsCapsuleCollider.height = boundsCapsuleColliderHeight * particleScale;
    }
  }
}
