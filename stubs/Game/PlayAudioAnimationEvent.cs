// Stand-in for the game's PlayAudioAnimationEvent: the members the plug-in uses, with plain bodies doing what their names say.
public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioSource audioToPlay;
    public AudioSource audioToPlayB;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}
