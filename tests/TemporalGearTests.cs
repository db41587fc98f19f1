/*
 * Spins the held Temporal Gear through ItemActivate and checks how it drains the server level,
 * when it breaks, and the damage to the player. Each test lands with moon-time instability off,
 * sets a level, spawns and grabs the gear, then runs the clock.
 */
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 18: the Temporal / Madness Gear spun to drain instability, and its break.
public class TemporalGearTests : RoundTest
{
    TemporalGearItem HeldGear()
    {
        var gear = ShipHands.Spawn<TemporalGearItem>(Bundles.Items.TemporalGear, new Vector3(0f, 0f, 1f));
        GameHost.Run(0.1f);
        ShipHands.Grab(round, gear);
        return gear;
    }

    /// <summary>
    /// Counts broken-gear ragdolls in the scene; leaving the moon must clear them.
    /// </summary>
    static int Ragdolls() => Object.FindObjectsByType<TemporalGearRagdoll>(FindObjectsSortMode.None).Length;

    void LandAt(float level)
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
    }

    [Fact]
    public void FullSpinInAStormDrainsTheLevelThenBreaksTheGear()
    {
        LandAt(50f);
        var gear = HeldGear();
        var tips = round.HUDManager.controlTipLines;
        Assert.Equal("Stabilise : [LMB]", tips[1].text);

        gear.ItemActivate(true, true);
        Assert.Equal("Stabilising : [LMB]", tips[1].text);
        // Spinning up (full spin after about 1.57 s): nothing drained yet.
        GameHost.Run(1.5f);
        Assert.Equal(50f, Server(), 3);
        // 3 s at full spin, 0.6 per 0.2 s tick, then the break.
        GameHost.Run(3.5f);
        Assert.Equal(41f, Server(), 1);
        // Unity's overloaded == reads a destroyed object as null, so this checks that the break
        // destroyed the gear.
        Assert.True(gear == null);
        Assert.False(round.LocalPlayer.isHoldingObject);
        // The break costs 30 health, from 100 to 70.
        Assert.Equal(70, round.LocalPlayer.health);
        // The break rewrites the tooltip on the Item asset that every gear shares.
        Assert.Equal("Broken", Bundles.Items.TemporalGear.toolTips[0]);
        Assert.All(tips, line => Assert.Equal("", line.text));
        Assert.Equal(1, Ragdolls());

        GameHost.Leave(round);
        Assert.Equal(0, Ragdolls());
    }

    [Fact]
    public void OutsideAStormTheGearSpinsButDrainsNothing()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        // The game starts without landing, so no storm runs and the spin drains nothing.
        round.StartOfRound.StartGame();
        TemporalInstabilityAPI.SetServerInstabilityLevel(50f);
        var gear = HeldGear();
        gear.ItemActivate(true, true);
        GameHost.Run(6f);
        Assert.Equal(50f, Server());
        Assert.True(gear != null);
        Assert.Equal(100, round.LocalPlayer.health);
    }

    [Fact]
    public void PocketingStopsTheDrainAndItsCountTowardTheBreak()
    {
        LandAt(50f);
        var gear = HeldGear();
        gear.ItemActivate(true, true);
        GameHost.Run(3.5f);
        // Switching to slot 1 pockets the gear, and the level then stays fixed for 2 s.
        round.LocalPlayer.SwitchToItemSlot(1);
        float level = Server();
        Assert.True(level < 50f);
        GameHost.Run(2f);
        Assert.Equal(level, Server());

        // Back in hand and spun again: under 3 s at full spin once more, so it holds.
        round.LocalPlayer.SwitchToItemSlot(0);
        // A carried-over count would pass 3 s at full spin (about 1.9 s twice), so the gear
        // holding shows that pocketing starts the count over.
        gear.ItemActivate(true, true);
        GameHost.Run(3.5f);
        Assert.True(gear != null);
        Assert.Equal(100, round.LocalPlayer.health);
    }
}
