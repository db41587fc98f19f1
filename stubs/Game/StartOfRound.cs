// Stand-in for the game's StartOfRound: the ship scene's round object. The host drives a round through the
// game's own method names: StartGame (the lever), landing, ShipLeave and ShipHasLeft.
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;
    public Camera spectateCamera;
    public Collider shipBounds;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public EndOfGameStats gameStats = new EndOfGameStats();
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public int connectedPlayersAmount;
    public int randomMapSeed;
    public ManualCameraRenderer mapScreen;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public ShipLights shipRoomLights;
    public Transform elevatorTransform;
    public Transform shipLandingPosition;
    public UnityEvent CameraSwitchEvent = new UnityEvent();
    public UnityEvent<PlayerControllerB> playerTeleportedEvent = new UnityEvent<PlayerControllerB>();
    public UnlockablesList unlockablesList;
    public SelectableLevel currentLevel;
    public float fearLevel;

    void Awake() => Instance = this;

    /// <summary>The lever: a new round on the current moon (its map seed is drawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        inShipPhase = false;
        randomMapSeed = Random.Range(1, 100000000);
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevel = currentLevel;
    }

    /// <summary>The ship touches down: the day's clock starts.</summary>
    public void ShipHasLanded()
    {
        shipHasLanded = true;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.timeHasStarted = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }

    /// <summary>The ship is back in orbit: the day is over and counted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        gameStats.daysSpent++;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.ResetClock();
    }

    /// <summary>The lever pulled to leave early (plain body: the ship leaves).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGameServerRpc(int playerClientId) => ShipLeave();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID) => ReturnUnlockableFromStorageClientRpc(unlockableID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnUnlockableFromStorageClientRpc(int unlockableID)
    {
        if (unlockablesList != null && unlockableID >= 0 && unlockableID < unlockablesList.unlockables.Count)
            unlockablesList.unlockables[unlockableID].inStorage = false;
    }

    /// <summary>Places an unlocked piece of ship furniture: its prefab at the ship, spawned.</summary>
    public void SpawnUnlockable(int unlockableIndex)
    {
        var go = Object.Instantiate(unlockablesList.unlockables[unlockableIndex].prefabObject, elevatorTransform.position, elevatorTransform.rotation);
        go.GetComponent<NetworkObject>().Spawn();
        SpawnedShipUnlockables[unlockableIndex] = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}
