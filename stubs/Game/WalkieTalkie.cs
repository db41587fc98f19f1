// Stand-in for the game's WalkieTalkie: the members the plug-in uses, with plain bodies doing what their names say.
public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1) { }
}
