/*
 * Turns the client's temporal instability, read each frame on a 0–100 scale, into a needle angle
 * between −76.4° and 76.4°, and shows the current warning tier as text.
 */
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TMPro;
using UnityEngine;

namespace TemporalStormWeather.Unlockables;

public class TemporalInstabilityMeter : MonoBehaviour
{
    private const float MinimumNeedleAngle = -76.4f;
    private const float MaximumNeedleAngle = 76.4f;

    [SerializeField]
    private Transform needle = null!;

    [SerializeField]
    private TMP_Text warningLabel = null!;

    private Quaternion needleRestRotation;

    private void Awake()
    {
        needleRestRotation = needle.localRotation;
    }

    private void Update()
    {
        // With no instability level available, 0 is used and the needle rests at its minimum
        // angle.
        var instability = TemporalStormWeather.API.TemporalInstabilityAPI.GetClientInstabilityLevel(out var level)
            ? level
            : 0f;
        // For example, instability 50 gives t = 0.5 and an angle of 0°; values of 100 or more
        // clamp to 76.4°.
        var needleAngle = Mathf.Lerp(MinimumNeedleAngle, MaximumNeedleAngle, Mathf.Clamp01(instability / 100f));

        // Rotates around local Z relative to the rest rotation captured in Awake, so the model's
        // own orientation is kept.
        needle.localRotation = needleRestRotation * Quaternion.AngleAxis(needleAngle, Vector3.forward);

        warningLabel.text = WarningHelpers.state.currentTier switch
        {
            WarningState.WarningTier.Approaching => "Approaching",
            WarningState.WarningTier.Imminent => "Imminent",
            WarningState.WarningTier.LowStability => "Low Stability",
            _ => "Quiet",
        };
    }
}
