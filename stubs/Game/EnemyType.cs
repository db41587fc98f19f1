// Stand-in for the game's EnemyType: the members the plug-in uses, with plain bodies doing what their names say.
public class EnemyType : ScriptableObject
{
    public bool canBeStunned;
    public bool spawningDisabled;
    public float PowerLevel;
    public float stunTimeMultiplier = 1f;
    public GameObject enemyPrefab;
    public int MaxCount;
    public int numberSpawned;
    public string enemyName;
}
