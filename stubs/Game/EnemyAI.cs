// Stand-in for the game's EnemyAI: the members the plug-in uses, with plain bodies doing what their names say.
public class EnemyAI : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetItemInElevatorNonPlayer(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { }
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public bool isClientCalculatingAI;
    public bool isEnemyDead;
    public bool isOutside;
    public bool moveTowardsDestination;
    public bool movingTowardsTargetPlayer;
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkIfPlayerIsNotInVehicle = false) { return default; }
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) { return default; }
    public bool ventAnimationFinished;
    public EnemyType enemyType;
    public float AIIntervalTime;
    public float postStunInvincibilityTimer;
    public float stunNormalizedTimer;
    public float syncMovementSpeed;
    public float timeSinceSpawn;
    public float updatePositionThreshold;
    public GameObject[] allAINodes;
    public int agentMask;
    public int enemyHP;
    public int stunnedIndefinitely;
    public int thisEnemyIndex;
    public NavMeshAgent agent;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnDestroy() { }
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false) { return default; }
    public PlayerControllerB stunnedByPlayer;
    public PlayerControllerB targetPlayer;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public Transform eye;
    public Vector3 destination;
    public Vector3 serverPosition;
    public virtual Transform GetRadarHeadTransform() { return default; }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    public virtual void DoAIInterval() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>The enemy dies (and its object goes when told to destroy it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Object.Destroy(gameObject);
    }
    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }
    /// <summary>Stuns the enemy for that time (not again within half a second of a stun), or ends the stun.</summary>
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (!setToStunned) { stunNormalizedTimer = 0f; stunnedByPlayer = null; return; }
        if (postStunInvincibilityTimer > 0f) return;
        stunnedByPlayer = setStunnedByPlayer;
        postStunInvincibilityTimer = 0.5f;
        stunNormalizedTimer = setToStunTime;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    public virtual void Update() { }
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { }
    public void SetClientCalculatingAI(bool enable) { }
}
