// Stand-in for the game's AutoParentToShip: the members the plug-in uses, with plain bodies doing what their names say.
public class AutoParentToShip : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
    public int unlockableID;
}
