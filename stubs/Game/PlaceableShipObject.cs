// Stand-in for the game's PlaceableShipObject: the members the plug-in uses, with plain bodies doing what their names say.
public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public float lastTimeScrapWasPlaced;
    public int unlockableID;
}
