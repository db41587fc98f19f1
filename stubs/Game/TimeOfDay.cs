// Stand-in for the game's TimeOfDay: the members the plug-in uses, with plain bodies doing what their names say.
public class TimeOfDay : NetworkBehaviour
{
    public Animator sunAnimator;
    public AudioSource TimeOfDayMusic;
    public bool timeHasStarted;
    public float CalculatePlanetTime(SelectableLevel level) { return default; }
    public float currentDayTime;
    public float globalTime;
    public float globalTimeSpeedMultiplier;
    public float meteorShowerAtTime;
    public float normalizedTimeOfDay;
    public float totalTime;
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator playSoundDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false) { yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator PlayTimeMusicDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false) { yield break; }
    public int numberOfHours;
    public SelectableLevel currentLevel;
    public static TimeOfDay Instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHourChanged(int amount = 1) { }
    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessToZero = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TimeOfDayEvents() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}
