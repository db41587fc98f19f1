/*
 * Asset listing randomised ambience clip sets for temporal instability, kept separately for
 * inside, the ship and outside; Header and Space only group the arrays in the inspector.
 */
using UnityEngine;

namespace TemporalStormWeather.ScriptableObjects;

[CreateAssetMenu(menuName = "TemporalStorm/TemporalStormAmbience", order = 3)]
public class TemporalStormAmbienceLibrary : ScriptableObject
{
    [Header("Inside Ambience Temporal Instability")]
    public RandomAudioClip[] insideAmbienceTemporalInstability;

    [Header("Ship Ambience Temporal Instability")]
    [Space(15)]
    public RandomAudioClip[] shipAmbienceTemporalInstability;

    [Header("Outside Ambience Temporal Instability")]
    [Space(15)]
    public RandomAudioClip[] outsideAmbienceTemporalInstability;
}
