using System.Linq;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 13: spatial tears, placed outside, revealed by the roar, opened by the ship lever.
public class SpatialTearTests : RoundTest
{
    [Fact]
    public void TearsStayHiddenUntilTheRoarAndOpenWhenTheLeverIsPulled()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        // Placement spreads its attempts over frames, rifts first: a width that finds no room costs 5 s.
        SpatialTear[] tears = [];
        for (float t = 0f; t < 120f && tears.Length == 0; t += 1f)
        {
            GameHost.Run(1f);
            tears = Object.FindObjectsByType<SpatialTear>(FindObjectsSortMode.None);
        }
        Assert.InRange(tears.Length, 1, 21);
        Assert.All(tears, tear => Assert.True(tear.transform.position.y > -1f && tear.transform.position.y < 1f));
        var decals = tears.Select(t => t.GetComponentInChildren<DecalProjector>()).ToArray();
        var gears = tears.Select(t => t.transform.Find("GearCenter").gameObject).ToArray();
        Assert.All(decals, d => Assert.False(d.enabled));

        // The lever before the roar opens nothing.
        round.StartOfRound.EndGameServerRpc(0);
        GameHost.Run(10f);
        Assert.All(decals, d => Assert.False(d.enabled));

        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        TemporalInstabilityManager.TriggerThunderlordRoarEffects();
        GameHost.Run(5f);
        Assert.All(decals, d => Assert.True(d.enabled));
        Assert.All(gears, g => Assert.False(g.activeSelf));

        round.StartOfRound.EndGameServerRpc(0);
        GameHost.Run(10f);
        Assert.All(gears, g => Assert.True(g.activeSelf));
    }
}
