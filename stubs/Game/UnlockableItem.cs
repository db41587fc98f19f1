// Stand-in for the game's UnlockableItem: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class UnlockableItem
{
    public bool inStorage;
    public GameObject prefabObject;
    public string unlockableName;
}
