// Stand-in for the game's TimeOfDay: the day's clock. Update moves global time at the moon's speed, works out the
// planet time and the normalized time of day, turns the sun to it and raises the hour events; each quarter of
// the day opens with its time-of-day music cue.
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public Animator sunAnimator;
    public AudioSource TimeOfDayMusic;
    public bool timeHasStarted;
    public float currentDayTime;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float meteorShowerAtTime = -1f;
    public float normalizedTimeOfDay;
    public float lengthOfHours = 60f;
    public int numberOfHours = 18;
    public int hour;
    public float totalTime;
    public SelectableLevel currentLevel;
    public AudioClip[] timeOfDayCues = new AudioClip[0];

    void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    public float CalculatePlanetTime(SelectableLevel level) =>
        Mathf.Clamp((globalTime + level.OffsetFromGlobalTime) * level.DaySpeedMultiplier, 0f, totalTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!timeHasStarted || currentLevel == null) return;
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        currentDayTime = CalculatePlanetTime(currentLevel);
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        if (sunAnimator != null) sunAnimator.SetFloat("timeOfDay", normalizedTimeOfDay);
        TimeOfDayEvents();
    }

    /// <summary>The day's events: the hour turns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimeOfDayEvents()
    {
        int now = Mathf.FloorToInt(normalizedTimeOfDay * numberOfHours);
        if (now <= hour) return;
        int quarter = hour * 4 / numberOfHours;
        OnHourChanged(now - hour);
        if (hour * 4 / numberOfHours == quarter || timeOfDayCues.Length == 0) return;
        // A cue that a prefix skipped gives no routine to run.
        var cue = PlayTimeMusicDelayed(timeOfDayCues[Mathf.Min(hour * 4 / numberOfHours, timeOfDayCues.Length) - 1], 0.5f, true);
        if (cue != null) StartCoroutine(cue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHourChanged(int amount = 1) => hour += amount;

    internal void ResetClock()
    {
        timeHasStarted = false;
        globalTime = currentDayTime = normalizedTimeOfDay = 0f;
        hour = 0;
    }

    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessToZero = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator playSoundDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false)
    {
        yield return new WaitForSeconds(delay);
        if (TimeOfDayMusic != null) { TimeOfDayMusic.clip = clip; TimeOfDayMusic.Play(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator PlayTimeMusicDelayed(AudioClip clip, float delay, bool playRandomDaytimeMusic = false)
    {
        yield return new WaitForSeconds(delay);
        if (TimeOfDayMusic != null) { TimeOfDayMusic.clip = clip; TimeOfDayMusic.Play(); }
    }
}
