/*
 * Checks that the Edison Lightbulb's emissive colour and outer light follow the client level,
 * blending from stable green to unstable red, and that the light goes dark and the sound goes mute
 * while the bulb is pocketed. Outside a storm the light turns amber, and a bulb forced into
 * Temporal mode uses the colour from its settings.
 */
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 19: the Edison Lightbulb's glow.
public class LightbulbTests : RoundTest
{
    /// <summary>
    /// Only red, green and blue are compared, to two decimals; alpha is ignored.
    /// </summary>
    static void Same(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 2);
        Assert.Equal(expected.g, actual.g, 2);
        Assert.Equal(expected.b, actual.b, 2);
    }

    EdisonLightbulbItem LandWithBulb()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        // The level is set before the bulb spawns, one metre in front of the ship's origin.
        TemporalInstabilityAPI.SetServerInstabilityLevel(50f);
        return ShipHands.Spawn<EdisonLightbulbItem>(Bundles.Items.EdisonLightbulb, new Vector3(0f, 0f, 1f));
    }

    static Light Outer(EdisonLightbulbItem bulb) => bulb.transform.Find("OuterLight").GetComponent<Light>();

    [Fact]
    public void GlowFollowsTheClientLevelInAStormAndIsAmberOutsideOne()
    {
        var bulb = LandWithBulb();
        GameHost.Run(2f);
        // Client level 50: halfway from the stable green to the unstable red.
        var halfway = Color.Lerp(new Color(0.30f, 1f, 0.48f, 1f), new Color(1f, 0.08f, 0.03f, 1f), 0.5f);
        var block = new MaterialPropertyBlock();
        // The emissive colour is read from the renderer's property block, not from its material.
        bulb.transform.Find("Bulb").GetComponent<Renderer>().GetPropertyBlock(block);
        Same(halfway, block.GetColor(Shader.PropertyToID("_EmissiveColorLDR")));
        Same(halfway, Outer(bulb).color);
        // The blank hum is silent, so the flicker sits at its lowest, 0.12 of the light's intensity.
        Assert.Equal(40f * 0.12f, Outer(bulb).intensity, 3);

        ShipHands.Grab(round, bulb);
        round.LocalPlayer.SwitchToItemSlot(1);
        // Holding the bulb and then switching to slot 1 pockets it, which turns the outer light
        // off and mutes its audio.
        GameHost.Run(0.1f);
        Assert.False(Outer(bulb).enabled);
        Assert.True(bulb.transform.Find("EdisonLightbulbLight").GetComponent<AudioSource>().mute);
        round.LocalPlayer.SwitchToItemSlot(0);
        // Switching back to slot 0 and leaving the moon relights the bulb outside any storm.
        GameHost.Leave(round);
        GameHost.Run(0.1f);
        Assert.True(Outer(bulb).enabled);
        Same(new Color(1f, 0.72f, 0.08f, 1f), Outer(bulb).color);
    }

    [Fact]
    public void ATemporalBulbLightsInTheTemporalColour()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        // Forcing Temporal mode before the bulb spawns lets its ItemEffect take that mode on.
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.Temporal);
        var bulb = ShipHands.Spawn<EdisonLightbulbItem>(Bundles.Items.EdisonLightbulb, new Vector3(0f, 0f, 1f));
        GameHost.Run(1f);
        var effect = bulb.GetComponent<ItemEffect>();
        Assert.Equal(TemporalStormItemMode.Temporal, effect.itemMode);
        Same(effect.settings.TemporalGlowColor, Outer(bulb).color);
    }
}
