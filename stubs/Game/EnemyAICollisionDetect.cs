// Stand-in for the game's EnemyAICollisionDetect: the trigger on an enemy's body that hands contact on to its AI, a
// player's (tag "Player") to OnCollideWithPlayer and, where it may collide with enemies, another enemy body's (tag
// "Enemy") to OnCollideWithEnemy, every physics frame while they touch.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;

    void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player"))
            mainScript.OnCollideWithPlayer(other);
        else if (canCollideWithEnemies && other.CompareTag("Enemy") && other.TryGetComponent(out EnemyAICollisionDetect body) && body.mainScript != null && body.mainScript != mainScript)
            mainScript.OnCollideWithEnemy(other, body.mainScript);
    }
}
