// Stand-in for the game's EntranceTeleport: the members the plug-in uses, with plain bodies doing what their names say.
public class EntranceTeleport : NetworkBehaviour
{
}
