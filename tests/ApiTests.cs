/*
 * Drives the public instability API as an outside plug-in would. Receivers are registered on the
 * server or client feed, and the level is set, raised, lowered and reset through static calls.
 * After each change, each receiver's latest value is checked.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 4: the public API as another plug-in uses it.
public class ApiTests : RoundTest
{
    /// <summary>Another plug-in's receiver: keeps every level it is handed.</summary>
    class Receiver : ITemporalInstability
    {
        /// <summary>
        /// Records every value handed in, in order. Last uses Enumerable.Last, which throws on an
        /// empty list, so a check for nothing received looks at Levels itself.
        /// </summary>
        public readonly List<float> Levels = new();
        public float Last => Levels.Last();
        public void SetTemporalInstabilityLevel(float temporalInstabilityLevel) => Levels.Add(temporalInstabilityLevel);
    }

    [Fact]
    public void AnotherPluginFollowsAndDrivesTheInstability()
    {
        // With the moon-time source off, the level stays at what the API sets across the Run
        // calls, which the exact equality checks below depend on.
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(30f);
        GameHost.Run(1f);
        Receiver server = new(), client = new();
        TemporalInstabilityAPI.Register(server, TemporalInstabilityFeed.Server);
        TemporalInstabilityAPI.Register(client, TemporalInstabilityFeed.Client);
        // No Run sits between Register and these checks, so registering a receiver while a level
        // exists hands it that level straight away.
        Assert.Equal(30f, server.Last);
        Assert.Equal(30f, client.Last);

        TemporalInstabilityAPI.IncreaseServerInstability(20f);
        TemporalInstabilityAPI.ReduceServerInstability(10f);
        TemporalInstabilityAPI.SetClientInstabilityAddition(this, 15f);
        GameHost.Run(1f);
        // Worked: 30 + 20 − 10 = 40 on the server feed; the client feed adds this test's 15,
        // giving 55, compared to three decimal places.
        Assert.Equal(40f, server.Last);
        Assert.Equal(55f, client.Last, 3);
        TemporalInstabilityAPI.SetServerInstabilityLevel(-10f);
        // A negative level is floored at 0 and reaches the receiver without a Run.
        Assert.Equal(0f, server.Last);

        var oneShots = round.SoundManager.localAmbienceAudio.oneShots;
        Assert.True(TemporalInstabilityAPI.SendTemporalAmbience(2, 1, 0.5f));
        Assert.Equal("ShipAmbience1", oneShots.Last().clip.name);
        Assert.Equal(0.5f, oneShots.Last().volumeScale);

        TemporalInstabilityAPI.Unregister(server);
        TemporalInstabilityAPI.SetServerInstabilityLevel(70f);
        TemporalInstabilityAPI.ResetTemporalInstabilityLevels();
        Assert.Equal(0f, server.Last);
        Assert.Equal(0f, Server());
        // The reset also clears the client addition: the client level reads 0, not 15.
        Assert.Equal(0f, Client());
        Assert.Equal(0f, client.Last);
        TemporalInstabilityAPI.Unregister(client);
    }

    [Fact]
    public void ReceiversRegisteredBeforeTheManagerAreHandedOnWhenItSpawns()
    {
        StartShip(daysSpent: 10);
        // Before landing there is no manager, so both getters report false.
        Assert.False(TemporalInstabilityAPI.GetServerInstabilityLevel(out _));
        Assert.False(TemporalInstabilityAPI.GetClientInstabilityLevel(out _));
        Receiver server = new(), client = new();
        TemporalInstabilityAPI.Register(server, TemporalInstabilityFeed.Server);
        TemporalInstabilityAPI.Register(client, TemporalInstabilityFeed.Client);
        // Registering before the manager exists hands the receiver nothing yet.
        Assert.Empty(server.Levels);

        GameHost.Land(round);
        Assert.True(Server() > 0f);
        Assert.Equal(Server(), server.Last);
        Assert.Equal(Client(), client.Last);
        TemporalInstabilityAPI.Unregister(server);
        TemporalInstabilityAPI.Unregister(client);
    }

    [Fact]
    public void ReductionsOfZeroOrLessChangeNothing()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(50f);
        TemporalInstabilityAPI.ReduceServerInstability(0f);
        TemporalInstabilityAPI.ReduceServerInstability(-20f);
        // The level is still 50: a reduction of 0 or less neither lowers it nor raises it by the
        // negative amount.
        Assert.Equal(50f, Server());
    }

    [Fact]
    public void AmbienceTheLibraryDoesNotHoldPlaysNothing()
    {
        StartShip();
        GameHost.Land(round);
        var oneShots = round.SoundManager.localAmbienceAudio.oneShots;
        int before = oneShots.Count;
        TemporalInstabilityAPI.SendTemporalAmbience(1, 3, 1f);
        TemporalInstabilityAPI.SendTemporalAmbience(1, -1, 1f);
        // A library without the ship category's clips.
        var library = AudioHelpers.temporalStormLevelAmbience;
        var ship = library.shipAmbienceTemporalInstability;
        // The shared library's field is nulled only for this call and put back in the finally
        // block, so a throw cannot leave it null for later tests.
        library.shipAmbienceTemporalInstability = null;
        try { TemporalInstabilityAPI.SendTemporalAmbience(2, 0, 1f); }
        finally { library.shipAmbienceTemporalInstability = ship; }
        Assert.Equal(before, oneShots.Count);
    }
}
