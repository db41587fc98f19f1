// Stand-in for the game's GameNetworkManager: the members the plug-in uses, with plain bodies doing what their names say.
public class GameNetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    public PlayerControllerB localPlayerController;
    public static GameNetworkManager Instance;

    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() { }
}
