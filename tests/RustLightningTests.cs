/*
 * Tests the rust lightning bolts the weather builds around the horizon. The first test uses the
 * Classic palette and checks 16 bolts in a 700 to 1400 ring that start hidden. It then checks
 * their growth and colour from the server level, their hiding along with the skybox manager, and
 * that rebuilt bolts keep out of the sky gears' exclusion boxes. The other tests show that the map
 * seed fixes the layout and that a palette change applies at the next landing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.RustLightning;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 10: rust lightning on the horizon.
public class RustLightningTests : RoundTest
{
    /// <summary>
    /// The shader property id is computed once and used to read each bolt's property block.
    /// </summary>
    static readonly int baseColorId = Shader.PropertyToID("_RustLightningBaseColor");

    RustLightningManager Manager() => round.Weather.GetComponentInChildren<RustLightningManager>();

    /// <summary>
    /// Reads the base colour from the bolt renderer's MaterialPropertyBlock rather than from its
    /// shared material.
    /// </summary>
    static Color BaseColor(RustLightningBolt bolt)
    {
        var block = new MaterialPropertyBlock();
        bolt.meshRenderer.GetPropertyBlock(block);
        return block.GetColor(baseColorId);
    }

    /// <summary>A bolt's path and branch points in the world.</summary>
    static IEnumerable<Vector3> Points(RustLightningBolt bolt) => new[] { "lightningPoints", "branchPoints" }
        .SelectMany(field => (List<RustLightningBolt.LightningPointData>)typeof(RustLightningBolt).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bolt))
        .Select(point => bolt.transform.position + point.Position);

    /// <summary>
    /// Keeps only the x and z of each bolt, so layouts are compared by ground position in bolt
    /// order.
    /// </summary>
    static Vector2[] Layout(RustLightningManager manager) =>
        manager.bolts.Select(b => new Vector2(b.transform.position.x, b.transform.position.z)).ToArray();

    [Fact]
    public void HorizonBoltsFadeInWithTheServerLevelInThePalettesColoursAndHideWithTheSky()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.LightningPaletteSetting, LightningPalette.Classic);
        StartShip();
        GameHost.Land(round);
        var bolts = Manager().bolts;
        Assert.Equal(16, bolts.Count);
        // The ring radius is measured on the ground plane, with the height zeroed.
        Assert.All(bolts, b => Assert.InRange(new Vector3(b.transform.position.x, 0f, b.transform.position.z).magnitude, 700f, 1400f));
        Assert.All(bolts, b => Assert.False(b.meshRenderer.enabled));

        // The server level, not the client's eased view: half grown at once at 62.5.
        TemporalInstabilityAPI.SetServerInstabilityLevel(62.5f);
        // Progress is checked right after the call with no frame run, so it follows the server
        // level at once; 62.5 maps to a progress of 0.5.
        Assert.All(bolts, b => Assert.Equal(0.5f, b.controlledVisibilityProgress, 3));
        Assert.All(bolts, b => Assert.True(b.meshRenderer.enabled && b.mesh.vertexCount > 0));
        Assert.Equal(new Color(0.280f, 0.090f, 0.025f, 1f), BaseColor(bolts[0]));
        Assert.Equal("RustLightning", bolts[0].meshRenderer.sharedMaterial.name);
        int halfVertices = bolts[0].mesh.vertexCount;
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // Going from half to full progress adds vertices, so the mesh is regenerated as progress
        // rises.
        Assert.True(bolts[0].mesh.vertexCount > halfVertices);

        var sky = round.Weather.GetComponentInChildren<SkyboxManager>();
        sky.enabled = false;
        // Disabling the SkyboxManager hides every bolt immediately, and enabling it shows them
        // again.
        Assert.All(bolts, b => Assert.False(b.meshRenderer.enabled));
        sky.enabled = true;
        Assert.All(bolts, b => Assert.True(b.meshRenderer.enabled));
        // A bolt that shrinks to nothing and grows again shows again.
        bolts[0].SetControlledProgress(0f);
        bolts[0].SetControlledProgress(1f);
        Assert.True(bolts[0].meshRenderer.enabled);

        // The sky gears' boxes, grown to a gear's size (the blank art's are a unit), keep the regenerated bolts out:
        // no bolt point lies in a gear's box where the raised gear stands.
        var skyGears = round.Weather.transform.Find("SkyGears");
        // The boxes are enlarged to 1000 units so that they cover real space before the forced
        // rebuild.
        foreach (var box in skyGears.GetComponentsInChildren<BoxCollider>()) box.size = Vector3.one * 1000f;
        Manager().BuildLightning(force: true);
        GameHost.Run(0.1f);
        // Passing true includes inactive colliders, and each collider whose name contains
        // RustLightningExclusion is turned into an exclusion box.
        var gearBoxes = skyGears.GetComponentsInChildren<BoxCollider>(true).Where(c => c.name.Contains("RustLightningExclusion"))
            .Select(RustLightningExclusionBox.FromCollider).ToArray();
        Assert.Equal(7, gearBoxes.Length);
        // A zero-length segment from p to p with zero margin tests whether a single point lies
        // inside a box.
        Assert.DoesNotContain(bolts.SelectMany(Points), p => gearBoxes.Any(box => box.IntersectsSegment(p, p, 0f)));
    }

    [Fact]
    public void TheMapSeedFixesTheLayout()
    {
        StartShip();
        GameHost.Land(round);
        var manager = Manager();
        var layout = Layout(manager);
        // Rebuilding without force after the cleanup uses the same map seed, so the same positions
        // come back.
        manager.CleanupGeneratedLightning();
        manager.BuildLightning(force: false);
        GameHost.Run(0.1f);
        Assert.Equal(layout, Layout(manager));

        // Changing the map seed and forcing a rebuild moves the bolts.
        round.StartOfRound.randomMapSeed++;
        manager.BuildLightning(force: true);
        GameHost.Run(0.1f);
        Assert.NotEqual(layout, Layout(manager));
    }

    [Fact]
    public void APaletteSwitchTakesEffectOnTheNextRead()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.LightningPaletteSetting, LightningPalette.Classic);
        StartShip();
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        var classic = BaseColor(Manager().bolts[0]);

        Configure(ConfigManager.LightningPaletteSetting, LightningPalette.Vibrant);
        // Leaving and landing again rebuilds the bolts, and the rebuild picks up the Vibrant
        // palette.
        GameHost.Leave(round);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        Assert.Equal(new Color(1f, 0.75f, 0.35f, 1f), BaseColor(Manager().bolts[0]));
        Assert.NotEqual(classic, BaseColor(Manager().bolts[0]));
    }
}
