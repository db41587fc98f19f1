/*
 * Drives the Scales of Justice through the local player's hands. Each test places the furniture in
 * the ship, spawns items for the player to grab, and sets them on a pan through that pan's
 * placement trigger. It then checks the beam's signed roll, the pans' heights and the last weight
 * sound. Pan and trigger lookups walk the furniture's child hierarchy by side name, so "Left" and
 * "Right" must match the child names. The save test writes a real save file, quits, starts a new
 * session, and finds the reloaded scales and items by type.
 */
using System.IO;
using System.Linq;
using Example;
using TemporalStormWeather.Unlockables;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 21: the Scales of Justice.
public class ScalesTests : RoundTest
{
    /// <summary>
    /// Kept fixed so the reloaded scales can be compared with where the first session put them.
    /// </summary>
    static readonly Vector3 ScalesPosition = new(0f, 0f, 1.5f);
    ScalesOfJustice scales;

    Transform Pan(string side) => scales.transform.Find($"BalanceBeam/Pivot{side}Suspension/{side}Item");
    InteractTrigger Trigger(string side) => scales.transform.Find($"BalanceBeam/Pivot{side}Suspension/{side}PlacementTrigger").GetComponent<InteractTrigger>();
    /// <summary>
    /// Signed degrees from ShipHands.Roll, so a left tilt reads as a negative number rather than a
    /// value near 360.
    /// </summary>
    float Beam => ShipHands.Roll(scales.transform.Find("BalanceBeam"));
    string LastSound => scales.transform.Find("WeightAudio").GetComponent<AudioSource>().oneShots.Last().clip.name;

    /// <summary>
    /// Single throws unless exactly one grabbable in the scene uses that item, so each item type
    /// placed in the save test must appear once.
    /// </summary>
    static GrabbableObject Loaded(Item item) =>
        Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Single(loaded => loaded.itemProperties == item);

    void ShipWithScales()
    {
        StartShip();
        scales = ShipHands.Furniture<ScalesOfJustice>(round, "Scales of Justice", ScalesPosition);
    }

    GrabbableObject Held(Item item)
    {
        var held = ShipHands.Spawn<GrabbableObject>(item, new Vector3(1f, 0f, 0f));
        ShipHands.Grab(round, held);
        GameHost.Run(0.1f);
        return held;
    }

    GrabbableObject Place(Item item, string side)
    {
        var placed = Held(item);
        // The hover tip is asserted before interacting, so a pan that offers no placement fails
        // here instead of the interaction quietly doing nothing.
        Assert.Equal("Place item : [E]", ShipHands.Hover(round, Trigger(side)));
        ShipHands.Interact(round);
        GameHost.Run(0.5f);
        return placed;
    }

    [Fact]
    public void TheBeamTiltsTowardTheHeavierPan()
    {
        ShipWithScales();
        // Weights count above 1: the gear (1.2) as 0.2, the bulb (1.05) as 0.05.
        var gear = Place(Bundles.Items.TemporalGear, "Left");
        // The expected angles fit the gap between the pans divided by the heavier pan, times 10
        // degrees. Gear alone: 0.2/0.2 gives -10. With the bulb: (0.2 - 0.05)/0.2 = 0.75 gives
        // -7.5. Bulb alone: 0.05/0.05 gives +10.
        Assert.Equal(-10f, Beam, 1);
        Assert.Equal("ScaleLowered", LastSound);
        Place(Bundles.Items.EdisonLightbulb, "Right");
        Assert.Equal(-7.5f, Beam, 1);
        Assert.True(Pan("Left").position.y < Pan("Right").position.y);

        ShipHands.Grab(round, gear);
        GameHost.Run(0.5f);
        Assert.Equal(10f, Beam, 1);
        Assert.Equal("ScaleUnlowered", LastSound);
    }

    [Fact]
    public void APanThatHoldsAnItemRefusesAnother()
    {
        ShipWithScales();
        var gear = Place(Bundles.Items.TemporalGear, "Left");
        var bulb = Held(Bundles.Items.EdisonLightbulb);
        Assert.Equal("", ShipHands.Hover(round, Trigger("Left")));
        // Invoking the trigger directly, past the empty hover tip, checks that the pan itself
        // refuses the bulb.
        Trigger("Left").onInteract.Invoke(round.LocalPlayer);
        GameHost.Run(0.5f);
        Assert.Same(bulb, round.LocalPlayer.currentlyHeldObjectServer);
        Assert.Equal(Pan("Left").position, gear.transform.position);
    }

    [Fact]
    public void PlacedItemsSurviveASaveAndLoad()
    {
        ShipWithScales();
        GameHost.SetPlayerInside(round, false);
        Place(Bundles.Items.TemporalGear, "Left");
        Place(Bundles.Items.EdisonLightbulb, "Right");
        var savePath = GameNetworkManager.Instance.SaveFilePath;
        // Registered before saving, so the save file is deleted even when a later assertion fails.
        AfterTest(() => File.Delete(savePath));
        GameNetworkManager.Instance.SaveGame();
        GameHost.Quit(round);

        // The next session loads the save: the ship's furniture, then its items with their saved data.
        StartShip();
        scales = Object.FindObjectsByType<ScalesOfJustice>(FindObjectsSortMode.None).Single();
        GameHost.Run(0.5f);
        Assert.Equal(ScalesPosition, scales.transform.position);
        Assert.Equal(Pan("Left").position, Loaded(Bundles.Items.TemporalGear).transform.position);
        Assert.Equal(Pan("Right").position, Loaded(Bundles.Items.EdisonLightbulb).transform.position);
        Assert.Equal(-7.5f, Beam, 1);
    }
}
