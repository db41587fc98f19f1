// Stand-in for the game's ShipLights: the members the plug-in uses, with plain bodies doing what their names say.
public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;
    public void SetShipLightsServerRpc(bool setLightsOn) => areLightsOn = setLightsOn;
}
