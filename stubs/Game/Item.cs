// Stand-in for the game's Item: the members the plug-in uses, with plain bodies doing what their names say.
public class Item : ScriptableObject
{
    public bool canBeGrabbedBeforeGameStart;
    public bool isConductiveMetal;
    public bool isScrap;
    public float verticalOffset;
    public float weight;
    public string itemName;
    public string useAnim;
    public string[] toolTips;
    public Vector3 restingRotation;
    public GameObject spawnPrefab;
}
