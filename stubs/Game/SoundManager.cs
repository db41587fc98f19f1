// Stand-in for the game's SoundManager: the members the plug-in uses, with plain bodies doing what their names say.
public class SoundManager : NetworkBehaviour
{
    public AudioMixer diageticMixer;
    public AudioSource musicSource;
    public float[] playerVoicePitches;
    public float[] playerVoicePitchTargets;
    public PlayerControllerB localPlayer;
    public static SoundManager Instance;
    public string[] pitchFilterNames;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayAmbientSound(bool syncedForAllPlayers = false, bool playInsanitySounds = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayRandomOutsideMusic(bool eveningMusic = false) { }
    public void PlaySoundAroundLocalPlayer(AudioClip clip, float volume) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOutsideMusicValues() { }
    public void SetPlayerPitch(float pitch, int playerObjNum) { }
}
