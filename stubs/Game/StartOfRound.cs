// Stand-in for the game's StartOfRound: the ship scene's round object. The host drives a round through the
// game's own method names: StartGame (the lever), landing, ShipLeave and ShipHasLeft. On start the host loads
// the ship's placed furniture and items from the save file (GameNetworkManager writes it).
using System.IO;
using System.Linq;
using Dawn.Internal;
using HatLib.Tools;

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
    public AllItemsList allItemsList;
    public SelectableLevel currentLevel;
    public float fearLevel;

    void Awake() => Instance = this;

    void Start()
    {
        if (IsServer) LoadShipGrabbableItems();
    }

    /// <summary>The lever: a new round on the current moon (its map seed is drawn, its enemies' spawn counts start at 0).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        inShipPhase = false;
        randomMapSeed = Random.Range(1, 100000000);
        foreach (var enemy in currentLevel.Enemies.Concat(currentLevel.OutsideEnemies).Concat(currentLevel.DaytimeEnemies)) enemy.enemyType.numberSpawned = 0;
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevel = currentLevel;
    }

    /// <summary>The ship touches down: the day's clock starts.</summary>
    public void ShipHasLanded()
    {
        shipHasLanded = true;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.timeHasStarted = true;
    }

    /// <summary>Spawns each saved ship unlockable where it stood; then each saved ship item where it lay, in the ship,
    /// with its scrap value, and hands DawnLib's extra data for it back; then HatLib's saved strings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        var path = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.SaveFilePath : null;
        if (path == null || !File.Exists(path)) return;
        var save = JObject.Parse(File.ReadAllText(path));
        foreach (var entry in save["shipUnlockables"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            int id = (int)entry["id"];
            if (unlockablesList == null || id < 0 || id >= unlockablesList.unlockables.Count) continue;
            var p = (JArray)entry["position"];
            SpawnUnlockable(id);
            SpawnedShipUnlockables[id].transform.position = new Vector3((float)p[0], (float)p[1], (float)p[2]);
        }
        foreach (var entry in save["shipItems"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            int id = (int)entry["id"];
            if (allItemsList == null || id < 0 || id >= allItemsList.itemsList.Count || allItemsList.itemsList[id].spawnPrefab == null) continue;
            var itemProperties = allItemsList.itemsList[id];
            var p = (JArray)entry["position"];
            var position = new Vector3((float)p[0], (float)p[1], (float)p[2]);
            var item = Instantiate(itemProperties.spawnPrefab, position, Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            item.isInShipRoom = true;
            item.NetworkObject.Spawn();
            if (itemProperties.isScrap) item.SetScrapValue((int)entry["scrapValue"]);
            DawnItemSaveEvents.LoadExtraSaveData(item, entry["extraData"] as JObject ?? new JObject());
        }
        if (save["savedStrings"] is JObject strings)
            DawnSaveSync.Restore(strings.Properties().ToDictionary(s => s.Name, s => (string)s.Value));
    }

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
