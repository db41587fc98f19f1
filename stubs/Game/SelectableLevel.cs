// Stand-in for the game's SelectableLevel: a moon, with its day speed and spawnable enemies.
public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public float DaySpeedMultiplier = 1f;
    public float OffsetFromGlobalTime;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}
