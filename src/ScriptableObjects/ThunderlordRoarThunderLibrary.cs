/*
 * Asset holding the roar thunder clips; the array starts with eight empty slots, and ThunderClips
 * hands out that same array internally.
 */
using UnityEngine;

namespace TemporalStormWeather.ScriptableObjects;

[CreateAssetMenu(menuName = "TemporalStorm/ThunderlordRoarThunderLibrary")]
public class ThunderlordRoarThunderLibrary : ScriptableObject
{
    public AudioClip[] thunderClips = new AudioClip[8];

    internal AudioClip[] ThunderClips => thunderClips;
}
