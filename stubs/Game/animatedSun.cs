// Stand-in for the game's animatedSun: the members the plug-in uses, with plain bodies doing what their names say.
public class animatedSun : MonoBehaviour
{
}
