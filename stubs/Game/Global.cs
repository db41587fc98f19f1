public class animatedSun : MonoBehaviour
{
}
public class AutoParentToShip : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
    public int unlockableID;
}
public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned,
    Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped,
}
public class CaveDwellerAI : EnemyAI
{
    public bool inTransformingAnimation;
    public GameObject adultContainer;
    public void TransformIntoAdult() { }
}
[Serializable]
public class EndOfGameStats
{
    public int daysSpent;
}
public class EnemyAI : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetItemInElevatorNonPlayer(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { }
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public bool isClientCalculatingAI;
    public bool isEnemyDead;
    public bool isOutside;
    public bool moveTowardsDestination;
    public bool movingTowardsTargetPlayer;
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkIfPlayerIsNotInVehicle = false) { return default; }
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) { return default; }
    public bool ventAnimationFinished;
    public EnemyType enemyType;
    public float AIIntervalTime;
    public float postStunInvincibilityTimer;
    public float stunNormalizedTimer;
    public float syncMovementSpeed;
    public float timeSinceSpawn;
    public float updatePositionThreshold;
    public GameObject[] allAINodes;
    public int agentMask;
    public int enemyHP;
    public int stunnedIndefinitely;
    public int thisEnemyIndex;
    public NavMeshAgent agent;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnDestroy() { }
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false) { return default; }
    public PlayerControllerB stunnedByPlayer;
    public PlayerControllerB targetPlayer;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public Transform eye;
    public Vector3 destination;
    public Vector3 serverPosition;
    public virtual Transform GetRadarHeadTransform() { return default; }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    public virtual void DoAIInterval() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void KillEnemy(bool destroy = false) { }
    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1, PlayerControllerB setStunnedByPlayer = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    public virtual void Update() { }
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { }
    public void SetClientCalculatingAI(bool enable) { }
}
public class EnemyType : ScriptableObject
{
    public bool canBeStunned;
    public bool spawningDisabled;
    public float PowerLevel;
    public float stunTimeMultiplier;
    public GameObject enemyPrefab;
    public int MaxCount;
    public int numberSpawned;
    public string enemyName;
}
public class EntranceTeleport : NetworkBehaviour
{
}
public class FlashlightItem : GrabbableObject
{
    public AudioClip flashlightFlicker;
    public AudioSource flashlightAudio;
    public int flashlightInterferenceLevel;
    public int flashlightTypeID;
    public Light flashlightBulb;
    public static int globalFlashlightInterferenceLevel;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SwitchFlashlight(bool on) { }
}
public class ForceScanColorOnItem : MonoBehaviour
{
    public Color borderColor;
    public Color textColor;
    public GrabbableObject grabbableObject;
}
public class GameNetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    public PlayerControllerB localPlayerController;
    public static GameNetworkManager Instance;

    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() { }
}
public class GrabbableObject : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnBroughtToShip() { }
    public bool hasBeenHeld;
    public bool isBeingUsed;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isPocketed;
    public bool itemUsedUp;
    public int scrapValue;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform radarIcon;
    public virtual void DiscardItem() { }
    public virtual void EquipItem() { }
    public virtual void GrabItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void PocketItem() { }
    public virtual void SetControlTipsForItem() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SetScrapValue(int setValueTo) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    public virtual void Update() { }
    public void PlayDropSFX() { }
}
public class HUDManager : NetworkBehaviour
{
    public int nextBoxIndex;
    public List<GrabbableObject> itemsToBeDisplayed;
    public ScrapItemBox[] ScrapItemBoxes;
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddTextToChatOnServer(string chatMessage, int playerId = -1) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeControlTipMultiple(string allLines, bool holdingItem = false, Item itemProperties = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DisplayNewScrapFound() { }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
}
[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }
public class InteractTrigger : NetworkBehaviour
{
    public bool interactable;
    public InteractEvent onInteract;
    public Sprite disabledHoverIcon;
    public string disabledHoverTip;
}
public class Item : ScriptableObject
{
    public bool canBeGrabbedBeforeGameStart;
    public bool isConductiveMetal;
    public float verticalOffset;
    public float weight;
    public string itemName;
    public string useAnim;
    public string[] toolTips;
    public Vector3 restingRotation;
    public GameObject spawnPrefab;
}
public class KillLocalPlayer : MonoBehaviour
{
}
public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public void ExplodeMineServerRpc() { }
}
public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    public IEnumerator DisconnectFromMachinery() { yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void EquipItem() { }
}
public class ManualCameraRenderer : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool MeetsCameraEnabledConditions(PlayerControllerB player) { return true; }
    public bool playerIsInCaves;
    public GameObject LostSignalUI;
}
public class MaskedPlayerEnemy : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Start() { base.Start(); }
}
public class MeteorShowers : NetworkBehaviour
{
    /// <summary>Schedules tonight's meteor shower at a normalized time of day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetStartMeteorShower()
    {
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.meteorShowerAtTime = Random.Range(0.25f, 0.75f);
    }
}
public class MouthDogAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }
}
public class PlaceableObjectsSurface : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public NetworkObject parentTo;
}
public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public float lastTimeScrapWasPlaced;
    public int unlockableID;
}
public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioSource audioToPlay;
    public AudioSource audioToPlayB;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}
public class RadMechAI : EnemyAI
{
    public GameObject spotlight;
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator FlickerFace() { yield break; }
    public Material defaultMat;
    public Material spotlightMat;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DisableSpotlight() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EnableSpotlight() { }
}
[Serializable]
public class RandomAudioClip
{
    public AudioClip audioClip;
    public int chance;
}
public class RoundManager : NetworkBehaviour
{
    public bool DestroyTreeAtPosition(Vector3 pos, float range = 5) { return default; }
    public bool GotNavMeshPositionResult;
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance = 25, int resolution = 6) { return default; }
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
    public int currentDungeonType;
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool b = false, int i = -1) { return default; }
    public List<Animator> allPoweredLightsAnimators;
    public List<EnemyAI> SpawnedEnemies;
    public NavMeshHit navHit;
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null) { return default; }
    public SelectableLevel currentLevel;
    public static RoundManager Instance;
    public Transform[] shipSpawnPathPoints;
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5, int areaMask = -1) { return default; }
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10, NavMeshHit navHit = default(NavMeshHit), System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1) { return default; }
    public Vector3 PositionEdgeCheck(Vector3 navMeshPos, float objectWidth) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncScrapValuesClientRpc(NetworkObjectReference spawnedScrap, int allScrapValue) { }
}
public class SandWormAI : EnemyAI
{
    public bool emerged;
    public bool inEmergingState;
    public void StartEmergeAnimation() { }
}
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}
[Serializable]
public class ScrapItemBox
{
    public TextMeshProUGUI headerText;
}
public enum ScreenShakeType
{
    Small, Big, Long, VeryStrong,
}
public class SelectableLevel : ScriptableObject
{
    public float DaySpeedMultiplier;
    public float OffsetFromGlobalTime;
    public List<SpawnableEnemyWithRarity> DaytimeEnemies;
    public List<SpawnableEnemyWithRarity> Enemies;
    public List<SpawnableEnemyWithRarity> OutsideEnemies;
    public string sceneName;
}
public class ShipBuildModeManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StoreShipObjectClientRpc(NetworkObjectReference objectRef, int unlockableID, int playerWhoStored) { }
}
public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn;
    public void SetShipLightsServerRpc(bool setLightsOn) { }
}
public class SoundManager : NetworkBehaviour
{
    public AudioMixer diageticMixer;
    public AudioSource musicSource;
    public float[] playerVoicePitches;
    public float[] playerVoicePitchTargets;
    public PlayerControllerB localPlayer;
    public static SoundManager Instance;
    public string[] pitchFilterNames;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAmbientSound(bool syncedForAllPlayers = false, bool playInsanitySounds = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayRandomOutsideMusic(bool eveningMusic = false) { }
    public void PlaySoundAroundLocalPlayer(AudioClip clip, float volume) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOutsideMusicValues() { }
    public void SetPlayerPitch(float pitch, int playerObjNum) { }
}
[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}
public class StartOfRound : NetworkBehaviour
{
    public bool inShipPhase;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;
    public Camera spectateCamera;
    public Collider shipBounds;
    public Dictionary<int, GameObject> SpawnedShipUnlockables;
    public EndOfGameStats gameStats;
    public int collidersAndRoomMaskAndDefault;
    public int connectedPlayersAmount;
    public int randomMapSeed;
    public ManualCameraRenderer mapScreen;
    public PlayerControllerB[] allPlayerScripts;
    public ShipLights shipRoomLights;
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public Transform shipLandingPosition;
    public UnityEvent CameraSwitchEvent;
    public UnityEvent<PlayerControllerB> playerTeleportedEvent;
    public UnlockablesList unlockablesList;
    [MethodImpl(MethodImplOptions.NoInlining)] public void EndGameServerRpc(int playerClientId) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReturnUnlockableFromStorageClientRpc(int unlockableID) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReturnUnlockableFromStorageServerRpc(int unlockableID) { }

    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() { inShipPhase = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() { shipHasLanded = false; shipIsLeaving = false; inShipPhase = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}
public class SteamValveHazard : NetworkBehaviour
{
    public bool valveHasCracked;
    public void CrackValve() { }
}
public class StormyWeather : MonoBehaviour
{
    public AudioSource targetedStrikeAudio;
    public LightningBoltPrefabScript targetedThunder;
    public ParticleSystem explosionEffectParticle;
}
public class TerrainObstacleTrigger : MonoBehaviour
{
}
public class TimeOfDay : NetworkBehaviour
{
    public Animator sunAnimator;
    public AudioSource TimeOfDayMusic;
    public bool timeHasStarted;
    public float CalculatePlanetTime(SelectableLevel level) { return default; }
    public float currentDayTime;
    public float globalTime;
    public float globalTimeSpeedMultiplier;
    public float meteorShowerAtTime;
    public float normalizedTimeOfDay;
    public float totalTime;
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator playSoundDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false) { yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator PlayTimeMusicDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false) { yield break; }
    public int numberOfHours;
    public SelectableLevel currentLevel;
    public static TimeOfDay Instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHourChanged(int amount = 1) { }
    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessToZero = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TimeOfDayEvents() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}
public class Turret : NetworkBehaviour
{
    public void SetToModeClientRpc(int mode) { }
    public void SwitchTurretMode(int mode) { }
}
[Serializable]
public class UnlockableItem
{
    public bool inStorage;
}
public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables;
}
public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public Rigidbody mainRigidbody;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}
public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1) { }
}
