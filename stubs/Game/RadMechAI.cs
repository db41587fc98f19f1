// Stand-in for the game's RadMechAI: the members the plug-in uses, with plain bodies doing what their names say.
public class RadMechAI : EnemyAI
{
    public GameObject spotlight;
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator FlickerFace() { yield break; }
    public Material defaultMat;
    public Material spotlightMat;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DisableSpotlight() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EnableSpotlight() { }
}
