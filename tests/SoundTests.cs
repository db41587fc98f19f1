/*
 * Checks the storm's sound: the landing stinger, the four instability loops under the
 * background-volume cap, and the storm ambience that replaces the game's music and ambience while
 * the storm lasts. Loops are found by name as children of the weather object. Each level change
 * runs three seconds so the crossfade settles before volumes are read.
 */
using System.Linq;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 5: the storm soundscape.
public class SoundTests : RoundTest
{
    AudioSource Source(string path) => round.Weather.transform.Find(path).GetComponent<AudioSource>();

    void Level(float level)
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        // Three seconds lets a crossfade finish, so only the loop for the new level is still
        // playing.
        GameHost.Run(3f);
    }

    [Fact]
    public void LoopsFollowTheClientLevelUnderTheConfiguredCapAfterTheStinger()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.MaxBackgroundAudioVolume, 0.5f);
        GameHost.Land(round);
        Assert.True(Source("LandingStinger").isPlaying);
        var loops = new[] { "Low", "Medium", "High", "Extreme" }.Select(n => Source(n + "InstabilityLoop")).ToArray();

        Level(10f);
        Assert.Equal(0f, loops.Max(l => l.volume));
        // 57.5 is halfway from 25 to 90: the high loop at 0.55 of the cap, alone after the crossfade.
        Level(57.5f);
        Assert.Equal(new[] { false, false, true, false }, loops.Select(l => l.isPlaying));
        Assert.Equal(0.55f * 0.5f, loops[2].volume, 3);
        Level(95f);
        Assert.Equal(new[] { false, false, false, true }, loops.Select(l => l.isPlaying));
        // At 95, above 90, the extreme loop plays at the full cap of 0.5.
        Assert.Equal(0.5f, loops[3].volume, 3);
    }

    [Fact]
    public void StormAmbienceReplacesTheGamesAndItsMusicStaysSilentUntilTheStormEnds()
    {
        StartShip();
        var sound = round.SoundManager;
        sound.PlayRandomOutsideMusic();
        GameHost.Land(round);
        GameHost.Run(1f);
        // Landing stops the outside music that started on the ship.
        Assert.False(sound.musicSource.isPlaying);
        // A quarter of the day: the server's ambient sounds and the first time-of-day cue come round.
        GameHost.Run(round.TimeOfDay.totalTime / 4f + 60f);
        Assert.False(sound.musicSource.isPlaying);
        Assert.Null(round.TimeOfDay.TimeOfDayMusic.clip);
        // The server's ambience source stays empty; every ambient cue went to the local source and
        // came from the storm's outside pool.
        Assert.Empty(sound.ambienceAudio.oneShots);
        Assert.NotEmpty(sound.localAmbienceAudio.oneShots);
        Assert.All(sound.localAmbienceAudio.oneShots, s => Assert.StartsWith("OutsideAmbience", s.clip.name));
        GameHost.SetPlayerInside(round, true);
        sound.PlayAmbientSound();
        Assert.StartsWith("InsideAmbience", sound.localAmbienceAudio.oneShots.Last().clip.name);

        GameHost.Leave(round);
        sound.PlayAmbientSound();
        // After leaving, the game's own level ambience plays once, and outside music can start
        // again.
        Assert.Equal("LevelAmbience", sound.ambienceAudio.oneShots.Single().clip.name);
        sound.PlayRandomOutsideMusic();
        Assert.True(sound.musicSource.isPlaying);
    }

    [Fact]
    public void StingerOffPlaysNoStingerAndAPoolWithNoClipLeavesTheGamesAmbience()
    {
        StartShip();
        Configure(ConfigManager.TemporalStormStingerEnabled, false);
        GameHost.Land(round);
        Assert.False(Source("LandingStinger").isPlaying);

        var pool = AudioHelpers.temporalStormLevelAmbience.outsideAmbienceTemporalInstability;
        // A single entry with chance 100 and no clip. The try/finally puts the shared static pool
        // back, so other tests see it unchanged.
        AudioHelpers.temporalStormLevelAmbience.outsideAmbienceTemporalInstability = new[] { new RandomAudioClip { chance = 100 } };
        try { round.SoundManager.PlayAmbientSound(); }
        finally { AudioHelpers.temporalStormLevelAmbience.outsideAmbienceTemporalInstability = pool; }
        // With no clip to play, the game's level ambience plays instead.
        Assert.Equal("LevelAmbience", round.SoundManager.ambienceAudio.oneShots.Single().clip.name);
    }
}
