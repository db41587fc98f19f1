/*
 * Checks the storm's instability warnings and the landing HUD tip. The level is stepped through
 * three tiers, and each tier's warning clip, bell one-shots, bass pulse and camera shake are read
 * from the AudioSources under the weather's Warnings child. Tier crossings are tested with rising
 * and falling levels. A warning source missing from the shared prefab leaves the storm with no
 * warnings at all.
 */
using System.Reflection;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 9: the instability warnings and the landing HUD tip.
public class WarningTests : RoundTest
{
    /// <summary>
    /// Looks up a child of Warnings by name; each warning channel is its own AudioSource.
    /// </summary>
    AudioSource Source(string name) => round.Weather.transform.Find("Warnings/" + name).GetComponent<AudioSource>();

    void Level(float level, float seconds)
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        GameHost.Run(seconds);
    }

    [Fact]
    public void EachTierPlaysItsWarningBellsAndShakeAndQuietPlaysTheWaningBell()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        // Caps the warning volume, which is checked on the source below.
        Configure(ConfigManager.MaxApproachingWarningAudioVolume, 0.6f);
        Configure(ConfigManager.LandingHudWarningEnabled, true);
        GameHost.Land(round);
        Assert.Equal("Temporal Storm", round.HUDManager.tipsPanelHeader.text);
        Assert.Equal("Temporal Instability is rising", round.HUDManager.tipsPanelBody.text);
        var camera = round.LocalPlayer.gameplayCamera.transform;
        var rest = camera.localPosition;

        Level(30f, 12f);
        Assert.Equal("WarningApproaching", Source("WarningSource").clip.name);
        Assert.Equal(0.6f, Source("WarningSource").volume);
        Assert.NotEqual(rest, camera.localPosition);
        // Bell one-shots add up across tiers: 1 here, then 1 + 2 and 1 + 2 + 3.
        Assert.Single(Source("BellSource").oneShots);
        // The event's envelope ends after 28 s and the shake with it.
        GameHost.Run(20f);
        Assert.Equal(0f, Vector3.Distance(rest, camera.localPosition), 4);

        Level(60f, 12f);
        Assert.Equal("WarningImminent", Source("WarningSource").clip.name);
        Assert.Equal(1 + 2, Source("BellSource").oneShots.Count);
        // Its two bass pulses alternate between the two bass sources.
        Assert.Equal("WarningBassB", Source("BassSourceB").clip?.name);
        Level(95f, 12f);
        Assert.Equal("WarningLowStability", Source("WarningSource").clip.name);
        Assert.Equal(1 + 2 + 3, Source("BellSource").oneShots.Count);

        // Dropping to 10 stops the warning and starts the waning bell.
        Level(10f, 1f);
        Assert.Equal("WaningBell", Source("BellSource").clip.name);
        Assert.True(Source("BellSource").isPlaying);
        Assert.False(Source("WarningSource").isPlaying);
    }

    [Fact]
    public void ATierIsEnteredOncePerCrossing()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        Level(30f, 1f);
        Level(50f, 1f);
        Level(26f, 40f);
        // Moving between 30, 50 and 26 leaves the bell count at the first tier's single one-shot.
        Assert.Single(Source("BellSource").oneShots);
        // Falling below 55 and rising again is a new crossing.
        Level(60f, 1f);
        Level(40f, 1f);
        // The count stays at 1 + 2 after the level returns to 60.
        Level(60f, 12f);
        Assert.Equal("WarningImminent", Source("WarningSource").clip.name);
        Assert.Equal(1 + 2, Source("BellSource").oneShots.Count);
    }

    [Fact]
    public void AMissingWarningSourceLeavesTheStormWithoutWarnings()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var asset = Bundles.Assets.TemporalStorm.EffectObject.GetComponent<TemporalStorm>();
        // Reads the private warnings field of the storm prefab's component by reflection.
        var warnings = (TemporalStorm.WarningSettings)typeof(TemporalStorm).GetField("warnings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(asset);
        var bell = warnings.Sources.BellSource;
        // The bell source is nulled only while StartShip builds the storm. It is restored in the
        // finally block so the shared asset is left as it was.
        warnings.Sources.BellSource = null;
        try { StartShip(); }
        finally { warnings.Sources.BellSource = bell; }
        GameHost.Land(round);
        Level(95f, 12f);
        // Even the tier with the most warnings sets no clip and plays no bells.
        Assert.Null(Source("WarningSource").clip);
        Assert.Empty(Source("BellSource").oneShots);
    }

    [Fact]
    public void NoLandingTipWhenLandingWarningIsOff()
    {
        StartShip();
        Configure(ConfigManager.LandingHudWarningEnabled, false);
        GameHost.Land(round);
        Assert.Equal("", round.HUDManager.tipsPanelBody.text);
    }
}
