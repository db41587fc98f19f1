/*
 * Checks that the storm's screen and sky effects follow the client level and are undone when the
 * weather object is disabled. The effects are the volume weight, level fog, sun, far clip,
 * airborne rust, rust decal, sky gears and screen warp. Handles to each effect are taken from
 * ScreenEffectsHelpers' static state after landing. The level is then set through the API and time
 * is advanced. Other tests cover fog in other scenes, the far clip with CullFactory present, and
 * the warp when its shader is missing.
 */
using System.IO;
using BepInEx.Configuration;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 7: storm visuals driven by the client level.
public class VisualTests : RoundTest
{
    /// <summary>
    /// The warp amount is read back from the draw's material properties under this shader ID.
    /// </summary>
    static readonly int warpAmountId = Shader.PropertyToID("_TemporalWarpAmount");

    void Level(float level, float seconds)
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        GameHost.Run(seconds);
    }

    /// <summary>
    /// The first component of the level's volume profile is taken as the level fog.
    /// </summary>
    VolumeComponent LevelFog() => round.Level.GetComponentInChildren<Volume>().profile.components[0];

    [Fact]
    public void ClientLevelDrivesTheStormVisualsAndTheStormsEndRestoresThem()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        var camera = round.LocalPlayer.gameplayCamera;
        float farClip = camera.farClipPlane;
        GameHost.Land(round);
        var volume = ScreenEffectsHelpers.visualState.temporalStormVolume;
        var sunTexture = round.Level.transform.Find("SunAnimContainer/SunTexture").gameObject;
        var rust = ScreenEffectsHelpers.visualState.airborneRustParticlesAnchor.GetComponent<VisualEffect>();
        var decal = ScreenEffectsHelpers.rustDecalState.rustProjector;
        var gears = ScreenEffectsHelpers.skyGearState.gears;
        var warp = round.Weather.GetComponentInChildren<CustomPassVolume>();

        // At level 0: the volume at its starting weight, level fog and sun off, the sky's far clip, no rust or warp.
        Assert.Equal(0.15f, volume.weight, 3);
        Assert.False(LevelFog().active);
        Assert.False(sunTexture.activeSelf);
        Assert.Equal(2000f, camera.farClipPlane);
        Assert.Same(TemporalStormAssets.AirborneRustParticles, rust.visualEffectAsset);
        Assert.False(decal.enabled);
        Assert.Empty(warp.Render(camera).Draws);

        Level(77.5f, 4f);
        // Weight is lerped from 0.15 to 1 over levels 0 to 90. At 77.5 that is 0.15 + 0.85 × 0.861
        // ≈ 0.882.
        Assert.Equal(Mathf.Lerp(0.15f, 1f, 77.5f / 90f), volume.weight, 3);
        Assert.True(decal.enabled);
        Assert.Equal(0.5f, decal.fadeFactor, 3);
        // The first gear is partway through rising at this level.
        Assert.Equal(-134.48f, gears[0].gearTransform.localPosition.y, 2);
        // The warp ramps from 25 to 100 (plus half of the warning's warp); only the player's camera is warped.
        var draws = warp.Render(camera).Draws;
        // The second of the two draws carries the warp amount.
        Assert.Equal(2, draws.Count);
        // (77.5 − 25) / 75 = 0.7, and SmoothStep(0, 1, 0.7) = 0.784, before the warning's warp is
        // added.
        Assert.Equal(Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, 0.7f) + Mathf.Clamp01(ScreenEffectsHelpers.ScreenWarpAmount) * 0.5f),
            draws[1].properties.GetFloat(warpAmountId), 3);
        // A camera that is not the player's gameplay camera gets no draws.
        Assert.Empty(warp.Render(new GameObject("MapCamera").AddComponent<Camera>()).Draws);
        // The imminent warning stirs up airborne rust around the player.
        Assert.True(rust.playing);
        Assert.True(rust.GetFloat("SpawnRate") > 0f);

        Level(100f, 4f);
        Assert.Equal(1f, volume.weight, 3);
        Assert.Equal(1f, decal.fadeFactor, 3);
        Assert.Equal(1f, warp.Render(camera).Draws[1].properties.GetFloat(warpAmountId), 3);
        for (int i = 0; i < gears.Count; i++)
            Assert.Equal(TemporalStorm.SkyGearRaisedLocalY[i], gears[i].gearTransform.localPosition.y, 2);
        var turn = gears[0].gearTransform.localRotation;
        GameHost.Run(1f);
        // One second of turning lies between 4° and 6°.
        Assert.InRange(Quaternion.Angle(turn, gears[0].gearTransform.localRotation), 4f, 6f);

        // Disabling the weather object undoes the effects at once, before any further step.
        round.Weather.SetActive(false);
        Assert.Equal(0.15f, volume.weight, 3);
        Assert.True(LevelFog().active);
        Assert.True(sunTexture.activeSelf);
        Assert.Equal(farClip, camera.farClipPlane);
        Assert.False(decal.enabled);
        Assert.All(gears, g => Assert.False(g.gearTransform.gameObject.activeSelf));
        GameHost.Run(0.1f);
        // Unity's == null reports the destroyed effect as null, so the check waits for a 0.1 s
        // step.
        Assert.True(rust == null);
    }

    [Fact]
    public void OnlyFogInTheLevelsSceneIsTurnedOffAndVolumesWithoutProfileAreSkipped()
    {
        StartShip();
        var bare = new GameObject("VolumeWithoutProfile");
        // A volume with no profile sits in a new scene named after the moon's scene. Landing must
        // skip it instead of reading a missing profile.
        SceneManager.MoveGameObjectToScene(bare, SceneManager.CreateScene(round.Moon.sceneName));
        bare.AddComponent<Volume>();
        GameHost.Land(round);
        Assert.False(LevelFog().active);
        // The storm's own volume (outside the level's scene) keeps its fog.
        Assert.True(ScreenEffectsHelpers.visualState.temporalStormVolume.profile.components[0].active);
        round.Weather.SetActive(false);
        Assert.True(LevelFog().active);
    }

    [Fact]
    public void InsideTheFarClipIsTheVanillaOneOrCullFactorysWhichComesBackAfterTheStorm()
    {
        StartShip();
        GameHost.Land(round);
        var camera = round.LocalPlayer.gameplayCamera;
        GameHost.SetPlayerInside(round, true);
        // Invoking the camera switch event makes the far clip be applied again for the interior.
        round.StartOfRound.CameraSwitchEvent.Invoke();
        Assert.Equal(400f, camera.farClipPlane);

        // CullFactory present: its interior distance inside, and its surface distance once the storm sky goes.
        var file = new ConfigFile(Path.Combine(BepInEx.Paths.BepInExRootPath, "config", "com.fumiko.CullFactory.cfg"), false);
        CullFactory.Config.CullDistanceEnabled = file.Bind("Distance", "Enabled", true);
        CullFactory.Config.CullDistance = file.Bind("Distance", "Interior", 150f);
        CullFactory.Config.SurfaceCullDistance = file.Bind("Distance", "Surface", 900f);
        Plugin.hasCullFactory = true;
        try
        {
            round.StartOfRound.CameraSwitchEvent.Invoke();
            Assert.Equal(150f, camera.farClipPlane);
            GameHost.SetPlayerInside(round, false);
            // The 1.1 s step lets the storm sky's 2000 m far clip take over outdoors.
            GameHost.Run(1.1f);
            Assert.Equal(2000f, camera.farClipPlane);
            round.Weather.SetActive(false);
            Assert.Equal(900f, camera.farClipPlane);
        }
        finally
        {
            Plugin.hasCullFactory = false;
            CullFactory.Config.CullDistanceEnabled = null;
            CullFactory.Config.CullDistance = null;
            CullFactory.Config.SurfaceCullDistance = null;
        }
    }

    [Fact]
    public void ScreenWarpWithoutItsShaderDrawsNothing()
    {
        StartShip();
        GameHost.Land(round);
        var shader = ScreenWarp.screenWarpShader;
        // The shader is a static field, so it is restored in the finally block even if an
        // assertion fails.
        ScreenWarp.screenWarpShader = null;
        try
        {
            Level(100f, 2f);
            Assert.Empty(round.Weather.GetComponentInChildren<CustomPassVolume>().Render(round.LocalPlayer.gameplayCamera).Draws);
        }
        finally
        {
            ScreenWarp.screenWarpShader = shader;
        }
    }
}
