// Stand-in for the game's MaskedPlayerEnemy: the members the plug-in uses, with plain bodies doing what their names say.
public class MaskedPlayerEnemy : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Start() { base.Start(); }
}
