// Stand-in for the game's RoundManager: the members the plug-in uses, with plain bodies doing what their names say.
public class RoundManager : NetworkBehaviour
{
    public bool DestroyTreeAtPosition(Vector3 pos, float range = 5) { return default; }
    public bool GotNavMeshPositionResult;
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance = 25, int resolution = 6) { return default; }
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
    public int currentDungeonType;
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool b = false, int i = -1) { return default; }
    public List<Animator> allPoweredLightsAnimators;
    public List<EnemyAI> SpawnedEnemies;
    public NavMeshHit navHit;
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null) { return default; }
    public SelectableLevel currentLevel;
    public static RoundManager Instance;
    public Transform[] shipSpawnPathPoints;
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5, int areaMask = -1) { return default; }
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10, NavMeshHit navHit = default(NavMeshHit), System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1) { return default; }
    public Vector3 PositionEdgeCheck(Vector3 navMeshPos, float objectWidth) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncScrapValuesClientRpc(NetworkObjectReference spawnedScrap, int allScrapValue) { }
}
