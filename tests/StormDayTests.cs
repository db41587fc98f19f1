/*
 * Checks the storm's lifetime. Landing turns the storm on and spawns the instability manager, and
 * leaving turns it off and zeroes both levels. The weather object alone does nothing without a
 * round, and two game starts yield one manager.
 */
using System.Linq;
using Example;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 2: a Temporal Storm day.
public class StormDayTests : RoundTest
{
    [Fact]
    public void LandingStartsTheStormAndLeavingTearsItDown()
    {
        StartShip(daysSpent: 10);
        GameHost.Land(round);
        Assert.True(TemporalStorm.active);
        Assert.True(TemporalInstabilityManager.Instance.IsSpawned);
        // Days spent set the starting level: 25 × 10 / 50 = 5.
        Assert.Equal(25f * 10 / 50, Server(), 3);

        // The manager's moon-time source runs once the day is under way.
        GameHost.Run(400f);
        // 400 s into the day lifts the level past 10 without the test setting any level.
        Assert.True(Server() > 10f);

        GameHost.Leave(round);
        Assert.False(TemporalStorm.active);
        Assert.Equal(0f, Server());
        Assert.Equal(0f, Client());
    }

    [Fact]
    public void WeatherEnabledWithNoRoundDoesNothing()
    {
        GameHost.LoadPlugin();
        var weather = Object.Instantiate(Bundles.Assets.TemporalStorm.EffectObject);
        weather.SetActive(true);
        Assert.False(TemporalStorm.active);
        weather.SetActive(false);
        Object.DestroyImmediate(weather);
        Assert.False(TemporalStorm.active);
    }

    [Fact]
    public void TheManagerSpawnsOnlyOnce()
    {
        StartShip();
        round.StartOfRound.StartGame();
        round.StartOfRound.StartGame();
        Assert.Single(Object.FindObjectsByType<TemporalInstabilityManager>(FindObjectsSortMode.None));
    }
}
