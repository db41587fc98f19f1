// Stand-in for the game's SelectableLevel: the members the plug-in uses, with plain bodies doing what their names say.
public class SelectableLevel : ScriptableObject
{
    public float DaySpeedMultiplier;
    public float OffsetFromGlobalTime;
    public List<SpawnableEnemyWithRarity> DaytimeEnemies;
    public List<SpawnableEnemyWithRarity> Enemies;
    public List<SpawnableEnemyWithRarity> OutsideEnemies;
    public string sceneName;
}
