/*
 * Tests the apparatus and chat effects. Taking a docked apparatus adds 20 to the server level
 * once, or nothing with its config off. Chat from a player is corrupted at a level of 90, while at
 * 89 it is left as sent.
 */
using Example;
using TemporalStormWeather.API;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// The apparatus source of job 3, and job 17: chat corruption.
public class ChatAndApparatusTests : RoundTest
{
    /// <summary>
    /// A bare LungProp under the map props, marked docked so EquipItem goes through the undocking
    /// path.
    /// </summary>
    LungProp DockedApparatus()
    {
        var apparatus = new GameObject("LungApparatus").AddComponent<LungProp>();
        apparatus.transform.SetParent(round.RoundManager.mapPropsContainer.transform, false);
        apparatus.isLungDocked = true;
        return apparatus;
    }

    [Fact]
    public void TakingTheApparatusAddsTheConfiguredAmountOnce()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        var apparatus = DockedApparatus();
        apparatus.EquipItem();
        Assert.False(apparatus.isLungDocked);
        Assert.Equal(20f, Server());
        // Taken again after it was pulled: nothing more.
        apparatus.EquipItem();
        Assert.Equal(20f, Server());
    }

    [Fact]
    public void TakingTheApparatusAddsNothingWhenConfigTurnsItOff()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.ApparatusInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        DockedApparatus().EquipItem();
        Assert.Equal(0f, Server());
    }

    [Fact]
    public void ChatIsCorruptedFromNinety()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        var chat = round.HUDManager.ChatMessageHistory;
        TemporalInstabilityAPI.SetServerInstabilityLevel(89f);
        round.HUDManager.AddTextToChatOnServer("go now", 0);
        Assert.Equal("go now", chat[^1]);

        TemporalInstabilityAPI.SetServerInstabilityLevel(90f);
        round.HUDManager.AddTextToChatOnServer("go now", 0);
        // At exactly 90 the message is altered, so the threshold is inclusive.
        Assert.Equal("g□o□ n□o□w□", chat[^1]);
        // Chat from no player (id -1) is left as sent.
        round.HUDManager.AddTextToChatOnServer("go now");
        Assert.Equal("go now", chat[^1]);
    }
}
