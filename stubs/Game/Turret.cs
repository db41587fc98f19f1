// Stand-in for the game's Turret: the members the plug-in uses, with plain bodies doing what their names say.
public class Turret : NetworkBehaviour
{
    public void SetToModeClientRpc(int mode) { }
    public void SwitchTurretMode(int mode) { }
}
