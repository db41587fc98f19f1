// Stand-in for the game's StartOfRound: the members the plug-in uses, with plain bodies doing what their names say.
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
