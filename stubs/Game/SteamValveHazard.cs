// Stand-in for the game's SteamValveHazard: the members the plug-in uses, with plain bodies doing what their names say.
public class SteamValveHazard : NetworkBehaviour
{
    public bool valveHasCracked;
    public void CrackValve() => valveHasCracked = true;
}
