// Stand-in for the game's GameNetworkManager: the session object holding the local player, and the game's save.
// The save file is JSON (the game's is ES3) in the persistent data folder; it also carries what DawnLib and HatLib
// add to the game's save through their own patches: each item's extra data (DawnItemSaveEvents) and the named
// strings (DawnSaveSync).
using System.IO;
using System.Linq;
using Dawn.Internal;
using HatLib.Tools;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    /// <summary>Stand-in only: where the current save file lies.</summary>
    public string SaveFilePath => Path.Combine(Application.persistentDataPath, currentSaveFileName);

    /// <summary>The host saves the game (the game does at the end of each day).</summary>
    public void SaveGame()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        SaveItemsInShip();
    }

    /// <summary>Writes each placed ship unlockable (its index in the unlockables list and its position); each item in the
    /// ship room that the game's item list holds: its id, position and scrap value, with DawnLib's extra data for it;
    /// and HatLib's saved strings.</summary>
    public void SaveItemsInShip()
    {
        var unlockables = new JArray();
        foreach (var pair in StartOfRound.Instance.SpawnedShipUnlockables.Where(pair => pair.Value != null))
        {
            var p = pair.Value.transform.position;
            unlockables.Add(new JObject { ["id"] = pair.Key, ["position"] = new JArray(p.x, p.y, p.z) });
        }
        var allItems = StartOfRound.Instance.allItemsList.itemsList;
        var items = new JArray();
        foreach (var item in FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            int id = allItems.IndexOf(item.itemProperties);
            if (!item.isInShipRoom || id < 0 || item.itemUsedUp) continue;
            var extraData = new JObject();
            DawnItemSaveEvents.CollectExtraSaveData(item, extraData);
            var p = item.transform.position;
            items.Add(new JObject { ["id"] = id, ["position"] = new JArray(p.x, p.y, p.z), ["scrapValue"] = item.scrapValue, ["extraData"] = extraData });
        }
        var strings = new JObject();
        foreach (var pair in DawnSaveSync.Collect()) strings[pair.Key] = pair.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(SaveFilePath));
        File.WriteAllText(SaveFilePath, new JObject { ["shipUnlockables"] = unlockables, ["shipItems"] = items, ["savedStrings"] = strings }.ToString());
    }

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() { }
}
