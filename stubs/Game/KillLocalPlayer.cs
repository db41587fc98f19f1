// Stand-in for the game's KillLocalPlayer: the members the plug-in uses, with plain bodies doing what their names say.
public class KillLocalPlayer : MonoBehaviour
{
}
