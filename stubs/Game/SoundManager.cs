// Stand-in for the game's SoundManager: ambience, outside music and player voice pitches. Nothing is heard; the
// sources keep what they play. While a round is on, Update keeps the outside music going and the server plays an
// ambient sound every so often.
public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public AudioMixer diageticMixer;
    public AudioSource musicSource;
    public AudioSource ambienceAudio;
    public AudioSource localAmbienceAudio;
    public AudioClip[] ambientClips = new AudioClip[0];
    public AudioClip[] outsideMusicClips = new AudioClip[0];
    public float[] playerVoicePitches = { 1f, 1f, 1f, 1f };
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };
    public PlayerControllerB localPlayer;
    public string[] pitchFilterNames = { "PlayerVoicePitch0", "PlayerVoicePitch1", "PlayerVoicePitch2", "PlayerVoicePitch3" };

    public float ambientSoundInterval = 40f;
    float timeSinceAmbientSound;

    void Awake() => Instance = this;

    void Update()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return;
        SetOutsideMusicValues();
        if (!IsServer) return;
        timeSinceAmbientSound += Time.deltaTime;
        if (timeSinceAmbientSound < ambientSoundInterval) return;
        timeSinceAmbientSound = 0f;
        PlayAmbientSound(syncedForAllPlayers: true);
    }

    /// <summary>Plays one of the level's ambient sounds on the ambience source.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAmbientSound(bool syncedForAllPlayers = false, bool playInsanitySounds = false)
    {
        if (ambienceAudio == null || ambientClips.Length == 0) return;
        ambienceAudio.PlayOneShot(ambientClips[Random.Range(0, ambientClips.Length)]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayRandomOutsideMusic(bool eveningMusic = false)
    {
        if (musicSource == null || outsideMusicClips.Length == 0) return;
        musicSource.clip = outsideMusicClips[Random.Range(0, outsideMusicClips.Length)];
        musicSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOutsideMusicValues()
    {
        if (musicSource != null && TimeOfDay.Instance != null && TimeOfDay.Instance.timeHasStarted && !musicSource.isPlaying) PlayRandomOutsideMusic();
    }

    public void PlaySoundAroundLocalPlayer(AudioClip clip, float volume)
    {
        if (localAmbienceAudio != null && clip != null) localAmbienceAudio.PlayOneShot(clip, volume);
    }

    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        playerVoicePitchTargets[playerObjNum] = pitch;
        playerVoicePitches[playerObjNum] = pitch;
        if (diageticMixer != null) diageticMixer.SetFloat(pitchFilterNames[playerObjNum], pitch);
    }
}
