// Stand-in for UnityEngine's AudioModule: state holders. Nothing is heard; a source keeps clip, volume, pitch,
// loop, time and isPlaying (a clip that isn't looping stops at its end), and records its one-shots.
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class AudioClip : Object
{
    float clipLength;
    public float length => clipLength;
    public bool loaded { get; private set; } = true;
    /// <summary>Unity's AudioClip.Create: a blank clip of the given length in samples.</summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, clipLength = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    public bool LoadAudioData() { loaded = true; return true; }
    public bool UnloadAudioData() { loaded = false; return true; }
}

public class AudioSource : Behaviour
{
    [NonSerialized] bool playing;
    public AudioClip clip { get; set; }
    public bool isPlaying => playing && isActiveAndEnabled;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public float time { get; set; }
    public float volume { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    
    /// <summary>Stand-in only: the one-shots played on this source (clip, volume scale), in order.</summary>
    public readonly List<(AudioClip clip, float volumeScale)> oneShots = new List<(AudioClip, float)>();

    [MethodImpl(MethodImplOptions.NoInlining)] public void Play() { if (isActiveAndEnabled) { playing = true; time = 0f; } }
    /// <summary>
    /// The delay is ignored here and playback starts at once, whereas Unity starts the source only
    /// after the given delay; PlayDelayed and PlayScheduled below do the same.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Play(ulong delay) => Play();
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayDelayed(float delay) => Play();
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayScheduled(double time) => Play();
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null && isActiveAndEnabled) oneShots.Add((clip, volumeScale)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Stop() => playing = false;
    public void Pause() => playing = false;
    /// <summary>
    /// The buffer is filled with zeros and the channel argument is ignored, unlike Unity, which
    /// fills it with the samples the source is currently putting out.
    /// </summary>
    public void GetOutputData(float[] s, int c) => Array.Clear(s, 0, s.Length);

    void OnEnable() { if (playOnAwake && clip != null) Play(); }
    void OnDisable() => playing = false;
    void Update()
    {
        if (!playing || clip == null) return;
        time += Time.deltaTime * Mathf.Abs(pitch);
        if (time < clip.length) return;
        if (loop) time = clip.length > 0f ? time % clip.length : 0f;
        else { playing = false; time = 0f; }
    }
}

public class AudioChorusFilter : Behaviour
{
    public float delay { get; set; } = 40f;
    public float depth { get; set; } = 0.03f;
    public float dryMix { get; set; } = 0.5f;
    public float rate { get; set; } = 0.8f;
    public float wetMix1 { get; set; } = 0.5f;
    public float wetMix2 { get; set; } = 0.5f;
    public float wetMix3 { get; set; } = 0.5f;
}

public class AudioDistortionFilter : Behaviour
{
    public float distortionLevel { get; set; } = 0.5f;
}

public class AudioHighPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
    public float highpassResonanceQ { get; set; } = 1f;
}

public class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
    public float lowpassResonanceQ { get; set; } = 1f;
}

public class AudioListener : Behaviour { }
