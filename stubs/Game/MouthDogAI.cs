// Stand-in for the game's MouthDogAI: the members the plug-in uses, with plain bodies doing what their names say.
public class MouthDogAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }
}
