/*
 * Declares locust states valued -1 (None) through 7, and four animation playback modes valued 0 to
 * 3.
 */
namespace TemporalStormWeather.Enemies;

public enum LocustState
{
    None = -1,
    Sleep = 0,
    Wake = 1,
    Idle = 2,
    Wander = 3,
    Investigate = 4,
    Chase = 5,
    Attack = 6,
    Hurt = 7
}

public enum AnimationPlayback
{
    Timed = 0,
    Once = 1,
    Event = 2,
    Loop = 3
}
