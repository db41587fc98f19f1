/*
 * Checks the distortion applied to world audio sources as the server level moves. At 95, pitch
 * leaves 1 and distortion, chorus, low-pass and high-pass filters engage; at 50, pitch returns and
 * distortion is disabled. Leaving the moon removes the added filters. Sources started mid-storm,
 * blacklisted names, the pitching switch and a source's own filter are covered too.
 */
using Example;
using TemporalStormWeather.API;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 6: the audio glitch on world audio from 90.
public class AudioGlitchTests : RoundTest
{
    /// <summary>
    /// The 3 s Run gives the glitch time to catch up with the new level before any check.
    /// </summary>
    void Level(float level)
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        GameHost.Run(3f);
    }

    static void AssertGlitched(AudioSource source)
    {
        Assert.NotEqual(1f, source.pitch);
        Assert.True(source.GetComponent<AudioDistortionFilter>().enabled);
        Assert.True(source.GetComponent<AudioDistortionFilter>().distortionLevel > 0f);
        Assert.True(source.GetComponent<AudioChorusFilter>().enabled);
        Assert.True(source.GetComponent<AudioLowPassFilter>().cutoffFrequency < 22000f);
        Assert.True(source.GetComponent<AudioHighPassFilter>().cutoffFrequency > 10f);
    }

    /// <summary>
    /// Stricter than disabled: the distortion filter must not exist on the source at all.
    /// </summary>
    static void AssertUntouched(AudioSource source)
    {
        Assert.Equal(1f, source.pitch);
        Assert.Null(source.GetComponent<AudioDistortionFilter>());
    }

    [Fact]
    public void WorldAudioGlitchesFrom90AndIsPutBackBelowAndAfterTheStorm()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        // An enemy that arrives during the storm, its sound started later.
        var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
        var growl = enemy.gameObject.AddComponent<AudioSource>();
        growl.clip = AudioClip.Create("Growl", 441000, 1, 44100, false);
        Level(95f);
        // The growl starts only after the level reached 95, so the glitch must also pick up
        // sources that begin playing later.
        growl.Play();
        GameHost.Run(3f);
        AssertGlitched(round.ShipAmbience);
        AssertGlitched(growl);
        // The storm's own loop is on the weather's pitch blacklist.
        AssertUntouched(round.Weather.transform.Find("ExtremeInstabilityLoop").GetComponent<AudioSource>());
        growl.Stop();
        // Stopping the source restores pitch 1 at once, with no Run in between.
        Assert.Equal(1f, growl.pitch);

        Level(50f);
        Assert.Equal(1f, round.ShipAmbience.pitch);
        // At 50 the distortion filter stays on the source but disabled; only leaving removes it.
        Assert.False(round.ShipAmbience.GetComponent<AudioDistortionFilter>().enabled);
        Level(95f);
        AssertGlitched(round.ShipAmbience);
        GameHost.Leave(round);
        AssertUntouched(round.ShipAmbience);
    }

    [Fact]
    public void PitchingOffLeavesSourcesAloneAndABlacklistedNameIsNeverTouched()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var rift = new GameObject("RiftIdle").AddComponent<AudioSource>();
        rift.transform.SetParent(round.RoundManager.mapPropsContainer.transform, false);
        rift.clip = round.ShipAmbience.clip;
        rift.Play();
        GameHost.Land(round);
        Level(95f);
        AssertUntouched(rift);
        AssertGlitched(round.ShipAmbience);
        GameHost.Leave(round);

        Configure(ConfigManager.AudioPitchingEnabled, false);
        GameHost.Land(round);
        Level(95f);
        // With pitching off in config, even the ship ambience keeps pitch 1 and gets no distortion
        // filter.
        AssertUntouched(round.ShipAmbience);
    }

    [Fact]
    public void ASourcesOwnFilterIsKeptWithItsSettings()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var own = round.ShipAmbience.gameObject.AddComponent<AudioLowPassFilter>();
        own.cutoffFrequency = 3000f;
        // The source's own filter, disabled with a 3000 cutoff before landing. The glitch enables
        // and retunes it, and leaving puts both settings back on that same component.
        own.enabled = false;
        GameHost.Land(round);
        Level(95f);
        Assert.True(own.enabled);
        Assert.NotEqual(3000f, own.cutoffFrequency);
        GameHost.Leave(round);
        Assert.False(own.enabled);
        Assert.Equal(3000f, own.cutoffFrequency);
        Assert.Same(own, round.ShipAmbience.GetComponent<AudioLowPassFilter>());
        Assert.Null(round.ShipAmbience.GetComponent<AudioDistortionFilter>());
    }
}
