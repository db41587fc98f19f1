/*
 * Checks the rust growths placed outside. After landing there are 40 to 70 of them on the ground
 * with one step showing, and at level 60 each shows three steps. Walking into a growth costs
 * health once per entry, and nothing when the player counts as inside the ship. A second test
 * hides the outside ground and shows that neither growths nor spatial tears are placed.
 */
using System.Linq;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 14: the rust hazard field.
public class RustFieldTests : RoundTest
{
    static RustHazard[] Growths() => Object.FindObjectsByType<RustHazard>(FindObjectsSortMode.None);
    /// <summary>
    /// A growth's visible steps are counted as its enabled child renderers.
    /// </summary>
    static int StepsShowing(RustHazard growth) => growth.GetComponentsInChildren<Renderer>().Count(r => r.enabled);

    void Land()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
    }

    [Fact]
    public void GrowthsScatterOutsideGrowAtTheirStepsAndHurtOnEntry()
    {
        Land();
        var growths = Growths();
        Assert.InRange(growths.Length, 40, 70);
        Assert.All(growths, g => Assert.InRange(g.transform.position.y, -0.01f, 0.01f));
        Assert.Equal(1, StepsShowing(growths[0]));

        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        GameHost.Run(2f);
        Assert.All(growths, g => Assert.Equal(3, StepsShowing(g)));

        // Walking into a growth takes the damage of the step reached (6 at 55), once per entry; not from the ship.
        var player = round.LocalPlayer;
        player.isInHangarShipRoom = false;
        void WalkInAndOut(Vector3 at)
        {
            player.transform.position = at;
            GameHost.Run(0.5f);
            // Moving far away, to z = -300, ends the entry so that the next walk-in counts as a
            // new one.
            player.transform.position = new Vector3(0f, 0f, -300f);
            GameHost.Run(0.5f);
        }
        WalkInAndOut(growths[0].transform.position);
        // 100 - 6 = 94 after the first entry, and the second entry takes another 6, leaving 88.
        Assert.Equal(94, player.health);
        WalkInAndOut(growths[0].transform.position);
        Assert.Equal(88, player.health);
        player.isInHangarShipRoom = true;
        // With isInHangarShipRoom set, the same walk-in leaves health at 88.
        WalkInAndOut(growths[0].transform.position);
        Assert.Equal(88, player.health);
    }

    [Fact]
    public void WithoutGroundOutsideNoGrowthOrTearIsPlaced()
    {
        Land();
        // The weather is switched off and back on around hiding the ground, so that placement runs
        // against the changed map.
        round.Weather.SetActive(false);
        round.RoundManager.mapPropsContainer.transform.Find("OutsideGround").gameObject.SetActive(false);
        round.Weather.SetActive(true);
        // Long enough for every tear width to use up its attempts.
        GameHost.Run(160f);
        Assert.Empty(Growths());
        Assert.Empty(Object.FindObjectsByType<SpatialTear>(FindObjectsSortMode.None));
    }
}
