// Stand-in for the game's PlaceableObjectsSurface: the members the plug-in uses, with plain bodies doing what their names say.
public class PlaceableObjectsSurface : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public NetworkObject parentTo;
}
