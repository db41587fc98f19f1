/*
 * Checks how the server instability level builds from days passed, moon time, players inside the
 * facility and insane players, and how each client's view eases toward that level plus its own
 * additions.
 */
using Example;
using TemporalStormWeather.API;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 3: the server level from its sources, and the clients' eased view.
public class InstabilityTests : RoundTest
{
    [Fact]
    public void MoonTimeAndDaysPassedAddTheirConfiguredAmounts()
    {
        StartShip(daysSpent: 25);
        GameHost.Land(round);
        // Twenty-five days give 12.5, which is 0.5 per day.
        Assert.Equal(12.5f, Server(), 3);
        // Moon time adds its amount between 10% and 65% of the day.
        GameHost.Run(round.TimeOfDay.totalTime * 0.7f);
        // At 70% of the day the 65% mark is passed, so the full 60 of moon time is added.
        Assert.Equal(12.5f + 60f, Server(), 1);
    }

    [Fact]
    public void PlayersInsideTheFacilityAndInsanePlayersAddTheirRates()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        GameHost.SetPlayerInside(round, true);
        // One hundred seconds at 0.08 + 0.01 per second make 9.
        GameHost.Run(100f);
        // Base 0.08 plus 0.01 for the one player inside, per second.
        Assert.Equal(9f, Server(), 0);

        GameHost.SetPlayerInside(round, false);
        round.LocalPlayer.insanityLevel = 50f;
        float before = Server();
        GameHost.Run(100f);
        // With insanity at 50 and no one inside, 100 seconds add 1.
        Assert.Equal(before + 1f, Server(), 0);
    }

    [Fact]
    public void ZeroFacilityRatesAddNothing()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.FacilityInstabilityBasePerSecond, 0f);
        Configure(ConfigManager.FacilityInstabilityPerPlayerPerSecond, 0f);
        StartShip();
        GameHost.Land(round);
        GameHost.SetPlayerInside(round, true);
        GameHost.Run(60f);
        Assert.Equal(0f, Server());
    }

    [Fact]
    public void ClientViewEasesTowardTheServerLevelPlusClientAdditions()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(40f);
        // Any object can serve as the key for an addition; clearing needs that same object.
        var source = new object();
        TemporalInstabilityAPI.SetClientInstabilityAddition(source, 20f);
        GameHost.Run(0.1f);
        // After 0.1 s the view lies strictly between 40 and 60, so it is easing rather than
        // jumping.
        Assert.InRange(Client(), 40.5f, 59.5f);
        GameHost.Run(1f);
        Assert.Equal(60f, Client(), 3);
        Assert.Equal(40f, Server(), 3);
        TemporalInstabilityAPI.ClearClientInstabilityAddition(source);
        GameHost.Run(1f);
        Assert.Equal(40f, Client(), 3);
    }
}
