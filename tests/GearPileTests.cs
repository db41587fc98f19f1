/*
 * Checks that gear pile hazards inside the facility drop Temporal or Madness Gears as networked
 * items and show more gear groups as the level rises. Falling back hides gears and rising again
 * shows them without spawning new ones. A reflection test forces the Madness chance to 1, and a
 * test with the gear keys removed from Dawn still places the piles but spawns no gears.
 */
using System.Linq;
using System.Reflection;
using Dawn;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 15: gear piles that drop Temporal and Madness Gears.
public class GearPileTests : RoundTest
{
    /// <summary>
    /// Inactive gears are included so hidden ones are still found and counted.
    /// </summary>
    static TemporalGearItem[] Gears() => Object.FindObjectsByType<TemporalGearItem>(FindObjectsInactive.Include, FindObjectsSortMode.None);

    void Land()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        // The extra second lets the piles place their first gears before the checks.
        GameHost.Run(1f);
    }

    [Fact]
    public void PilesInsideShowMoreAndDropNetworkedGearsAsTheLevelRises()
    {
        Land();
        var piles = Object.FindObjectsByType<GearPileHazard>(FindObjectsSortMode.None);
        Assert.Equal(5, piles.Length);
        // Each pile sits at the facility's height, compared to two decimals.
        Assert.All(piles, p => Assert.Equal(round.FacilityPosition.y, p.transform.position.y, 2));
        // Two spawn points per shown group: only the first group (from 0) shows at the start.
        Assert.Equal(10, Gears().Length);

        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        GameHost.Run(2f);
        var gears = Gears();
        // Five piles times two spawn points times three shown groups gives 30.
        Assert.Equal(30, gears.Length);
        Assert.All(gears, g => Assert.True(g.NetworkObject.IsSpawned));
        // An entry is null when its key is missing; each gear's item must be the same reference as
        // one of the two.
        var gearItems = new[] { LethalContent.Items.TryGetValue(Keys.TemporalGearItem, out var t) ? t.Item : null,
            LethalContent.Items.TryGetValue(Keys.MadnessGearItem, out var m) ? m.Item : null };
        Assert.All(gears, g => Assert.Contains(g.itemProperties, gearItems));

        // Falling back hides the gears of the groups that hide; rising again shows them, with no new drops.
        TemporalInstabilityAPI.SetServerInstabilityLevel(10f);
        GameHost.Run(2f);
        // The earlier array is reused so that these very gears are checked, not fresh ones.
        Assert.Equal(10, gears.Count(g => g.gameObject.activeSelf));
        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        GameHost.Run(2f);
        Assert.Equal(30, Gears().Count(g => g.gameObject.activeSelf));
        // The total stays at 30, so no new gears were dropped.
        Assert.Equal(30, Gears().Length);
    }

    [Fact]
    public void TheMadnessChanceDecidesTheGearKind()
    {
        var pile = Bundles.Hazards.Library().GearsPilePrefab.GetComponent<GearPileHazard>();
        var chance = typeof(GearPileHazard).GetField("madnessGearChance", BindingFlags.Instance | BindingFlags.NonPublic);
        var before = chance.GetValue(pile);
        // The private chance is set on the prefab's component, so the piles made from it while
        // landing carry 1; the finally block puts it back because the prefab is shared.
        chance.SetValue(pile, 1f);
        try
        {
            Land();
        }
        finally
        {
            chance.SetValue(pile, before);
        }
        Assert.NotEmpty(Gears());
        Assert.All(Gears(), g => Assert.Equal("Madness Gear", g.itemProperties.itemName));
    }

    [Fact]
    public void AGearKeyMissingFromDawnSpawnsNothing()
    {
        StartShip();
        LethalContent.Items.TryGetValue(Keys.TemporalGearItem, out var temporal);
        LethalContent.Items.TryGetValue(Keys.MadnessGearItem, out var madness);
        // Both infos are kept before removal so the finally block can register them again for
        // other tests.
        LethalContent.Items.Remove(Keys.TemporalGearItem);
        LethalContent.Items.Remove(Keys.MadnessGearItem);
        try
        {
            Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
            GameHost.Land(round);
            TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
            GameHost.Run(2f);
        }
        finally
        {
            LethalContent.Items.Register(temporal);
            LethalContent.Items.Register(madness);
        }
        Assert.Equal(5, Object.FindObjectsByType<GearPileHazard>(FindObjectsSortMode.None).Length);
        Assert.Empty(Gears());
    }
}
