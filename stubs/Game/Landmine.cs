// Stand-in for the game's Landmine: the members the plug-in uses, with plain bodies doing what their names say.
public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public void ExplodeMineServerRpc() => hasExploded = true;
}
