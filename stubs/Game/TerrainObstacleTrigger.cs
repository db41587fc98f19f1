// Stand-in for the game's TerrainObstacleTrigger: the members the plug-in uses, with plain bodies doing what their names say.
public class TerrainObstacleTrigger : MonoBehaviour
{
}
