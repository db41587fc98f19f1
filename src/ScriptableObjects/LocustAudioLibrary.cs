/*
 * Asset with one clip field per locust sound, creatable from the TemporalStorm asset menu.
 */
using UnityEngine;

namespace TemporalStormWeather.ScriptableObjects;

[CreateAssetMenu(menuName = "TemporalStorm/LocustAudioLibrary")]
public class LocustAudioLibrary : ScriptableObject
{
    public AudioClip hurt;
    public AudioClip idle;
    public AudioClip saw;
    public AudioClip drill;
    public AudioClip grab;
    public AudioClip drillPierce;
}
