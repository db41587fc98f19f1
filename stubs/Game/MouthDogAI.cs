// Stand-in for the game's MouthDogAI (the Eyeless Dog): the members the plug-in uses, with plain bodies doing what
// their names say. Blind, it hunts by sound: a noise it hears draws it there, and it bites an enemy it runs into.
public class MouthDogAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!isEnemyDead) SetDestinationToPosition(noisePosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
        if (isEnemyDead || collidedEnemy == null || collidedEnemy.isEnemyDead || collidedEnemy.enemyType == enemyType) return;
        collidedEnemy.HitEnemy(1, null, true);
    }
}
