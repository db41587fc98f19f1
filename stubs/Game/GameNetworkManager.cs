// Stand-in for the game's GameNetworkManager: the session object holding the local player.
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() { }
}
