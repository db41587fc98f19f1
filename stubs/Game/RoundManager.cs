// Stand-in for the game's RoundManager: the level's nodes, props container and spawned enemies. On the flat
// NavMesh stand-in every position is on the navmesh, so its navmesh queries answer with the point itself.
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public bool GotNavMeshPositionResult;
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public int currentDungeonType;
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public NavMeshHit navHit;
    public SelectableLevel currentLevel;
    public Transform[] shipSpawnPathPoints = new Transform[0];

    void Awake() => Instance = this;

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navHit.position : pos;
    }

    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10, NavMeshHit navHit = default(NavMeshHit), System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1)
    {
        float Next() => randomSeed != null ? (float)randomSeed.NextDouble() * 2f - 1f : Random.Range(-1f, 1f);
        var offset = new Vector3(Next() * radius, Next() * radius * verticalScale, Next() * radius);
        return GetNavMeshPosition(pos + new Vector3(offset.x, 0f, offset.z), navHit, radius, layerMask);
    }

    /// <summary>The position when an object of that width fits there (always, on the flat navmesh).</summary>
    public Vector3 PositionEdgeCheck(Vector3 navMeshPos, float objectWidth) => navMeshPos;

    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance = 25, int resolution = 6)
    {
        float best = 0f, bestDistance = -1f;
        for (int i = 0; i < resolution; i++)
        {
            float yRot = 360f / resolution * i;
            var dir = Quaternion.Euler(0f, yRot, 0f) * Vector3.forward;
            float d = Physics.Raycast(pos, dir, out var hit, maxDistance, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1, QueryTriggerInteraction.Ignore)
                ? hit.distance : maxDistance;
            if (d > bestDistance) { bestDistance = d; best = yRot; }
        }
        return best;
    }

    public bool DestroyTreeAtPosition(Vector3 pos, float range = 5)
    {
        bool any = false;
        foreach (var tree in Object.FindObjectsByType<TerrainObstacleTrigger>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(tree.transform.position, pos) > range) continue;
            Object.Destroy(tree.gameObject);
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Ignores its arguments and always gives -1 (every area), unlike the game, whose mask depends
    /// on the enemy type's size limit.
    /// </summary>
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool b = false, int i = -1) => -1;

    /// <summary>Spawns the enemy's prefab (the level's enemy at that index when no type is given) as a network object.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        enemyType ??= currentLevel.Enemies[enemyNumber].enemyType;
        var go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = go.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(destroyWithScene: true);
        var enemy = go.GetComponentInChildren<EnemyAI>();
        if (enemy != null) SpawnedEnemies.Add(enemy);
        enemyType.numberSpawned++;
        return networkObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var no) && no.TryGetComponent(out GrabbableObject item)) item.SetScrapValue(allScrapValue[i]);
    }
}
