// Stand-in for the game's SpawnableEnemyWithRarity: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}
