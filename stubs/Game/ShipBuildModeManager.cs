// Stand-in for the game's ShipBuildModeManager: the members the plug-in uses, with plain bodies doing what their names say.
public class ShipBuildModeManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StoreShipObjectClientRpc(NetworkObjectReference objectRef, int unlockableID, int playerWhoStored) { }
}
