// Stand-in for the game's ManualCameraRenderer: the members the plug-in uses, with plain bodies doing what their names say.
public class ManualCameraRenderer : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool MeetsCameraEnabledConditions(PlayerControllerB player) { return true; }
    public bool playerIsInCaves;
    public GameObject LostSignalUI;
}
