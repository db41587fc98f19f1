/*
 * Checks that the Temporal Instability Meter furniture turns its needle and sets its warning label
 * from the client instability level. It reads them first on the ship before landing, then after
 * landing at three server levels, with each level given three seconds to settle before the needle
 * and label are read.
 */
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Unlockables;
using TMPro;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 22: the Temporal Instability Meter.
public class MeterTests : RoundTest
{
    [Fact]
    public void NeedleAndLabelFollowTheClientLevelAndWarningTier()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var meter = ShipHands.Furniture<TemporalInstabilityMeter>(round, "Temporal Instability Meter", new Vector3(0f, 0f, 2f));
        var needle = meter.transform.Find("Needle");
        var label = meter.transform.Find("WarningLabel").GetComponent<TextMeshProUGUI>();
        GameHost.Run(0.1f);
        // -76.4 degrees is the zero end of the sweep.
        Assert.Equal(-76.4f, ShipHands.Roll(needle), 1);
        Assert.Equal("Quiet", label.text);

        GameHost.Land(round);
        // The needle sweeps -76.4 to 76.4 degrees over 0 to 100.
        foreach (var (level, angle, tier) in new[] { (30f, -30.56f, "Approaching"), (60f, 15.28f, "Imminent"), (95f, 68.76f, "Low Stability") })
        {
            TemporalInstabilityAPI.SetServerInstabilityLevel(level);
            // Three seconds of play let the client level, which the needle follows, reach the new
            // server level.
            GameHost.Run(3f);
            // Each angle is -76.4 + 152.8 × level / 100. For level 30 that is -76.4 + 45.84 =
            // -30.56, and for level 60 it is -76.4 + 91.68 = 15.28.
            Assert.Equal(angle, ShipHands.Roll(needle), 1);
            Assert.Equal(tier, label.text);
        }
    }
}
