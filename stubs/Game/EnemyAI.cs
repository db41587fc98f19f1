// Stand-in for the game's EnemyAI: the members the plug-in uses, with plain bodies doing what their names say. The
// owner runs the AI: Update counts the stun down and calls DoAIInterval every AIIntervalTime, which sends the agent
// to the destination; contact with players and enemies arrives through EnemyAICollisionDetect.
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
    /// <summary>A living, controlled player on this enemy's side of the facility (and, where asked, not in the ship or a
    /// vehicle) who hasn't sunk.</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkIfPlayerIsNotInVehicle = false)
    {
        if (playerScript == null || cannotBeInShip && playerScript.isInHangarShipRoom || checkIfPlayerIsNotInVehicle && playerScript.inVehicleAnimation) return false;
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead && playerScript.sinkingValue < 0.73f
            && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside);
    }
    /// <summary>Moves toward that point on the navmesh (on the flat navmesh every point has a path).</summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance.GetNavMeshPosition(position, RoundManager.Instance.navHit, -1f);
        return true;
    }
    public bool ventAnimationFinished;
    public EnemyType enemyType;
    public float AIIntervalTime = 0.2f;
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
    /// <summary>The enemy leaves the round's list of spawned enemies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }
    /// <summary>The local player whose collider touched this enemy, where the enemy can act on it: alive, out of its
    /// spawn animation, not stunned, and the player targetable.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || !ventAnimationFinished || inKillAnimation || stunNormalizedTimer >= 0f) return null;
        var player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }
    public PlayerControllerB stunnedByPlayer;
    public PlayerControllerB targetPlayer;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public Transform eye;
    public Vector3 destination;
    public Vector3 serverPosition;
    public virtual Transform GetRadarHeadTransform() { return transform; }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    /// <summary>Sends the agent on to the destination while the enemy moves toward one, and shares its position.</summary>
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh) agent.SetDestination(destination);
        serverPosition = transform.position;
    }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>The enemy dies and its agent stops; told to destroy it, the server despawns it (or it is destroyed)
    /// instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        if (destroy)
        {
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn();
            else Object.Destroy(gameObject);
            return;
        }
        isEnemyDead = true;
        if (creatureAnimator != null) creatureAnimator.SetTrigger("KillEnemy");
        if (agent != null) agent.enabled = false;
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
    /// <summary>Finds its agent, renderers and animator, takes its index, and knows its side (outside above y -80)
    /// and the level's AI nodes there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        if (creatureAnimator == null) creatureAnimator = GetComponentInChildren<Animator>();
        serverPosition = transform.position;
        thisEnemyIndex = RoundManager.Instance != null ? Mathf.Max(0, RoundManager.Instance.SpawnedEnemies.IndexOf(this)) : 0;
        isOutside = transform.position.y > -80f;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
    }
    float updateDestinationInterval;
    /// <summary>The stun counts down (then the invincibility after it); on the owner the AI runs: the destination
    /// follows a target player the enemy moves toward, and DoAIInterval runs every AIIntervalTime.</summary>
    public virtual void Update()
    {
        if (stunnedIndefinitely <= 0)
        {
            if (stunNormalizedTimer >= 0f) stunNormalizedTimer -= Time.deltaTime / (enemyType != null ? enemyType.stunTimeMultiplier : 1f);
            else
            {
                stunnedByPlayer = null;
                if (postStunInvincibilityTimer >= 0f) postStunInvincibilityTimer -= Time.deltaTime * 5f;
            }
        }
        if (isEnemyDead || !IsOwner)
        {
            if (isClientCalculatingAI) SetClientCalculatingAI(false);
            return;
        }
        if (!isClientCalculatingAI) SetClientCalculatingAI(true);
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }
    /// <summary>The owner kills the enemy (destroying it where told to).</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(overrideDestroy);
    }
    /// <summary>Whether this peer runs the AI: the agent is enabled only where it does.</summary>
    public void SetClientCalculatingAI(bool enable)
    {
        isClientCalculatingAI = enable;
        if (agent != null) agent.enabled = enable;
    }
}
