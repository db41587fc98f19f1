using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BasedItemSaving.API;
using BepInEx;
using BepInEx.Configuration;
using Coroner;
using CullFactory.Extenders;
using Example;
using FacilityMeltdown.API;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ScandalLib.Scripts;
using TemporalStormWeather.API;
using TemporalStormWeather.Compat;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Unlockables;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.Tests;

// Job 25: compatibility with the optional mods. The plug-in is loaded once per test process, with none of them
// listed. A test of a listed mod does what the plug-in's Awake does where that mod is listed (its flag, its
// registration call, its compat patch class through the same Harmony class processor, under a test Harmony id)
// and undoes it after; the test for none listed checks the loaded plug-in itself.
public class CompatTests : RoundTest
{
    const string Owner = "LordaVex.TemporalStormWeather.Internals";
    static readonly Vector3 ScalesPosition = new(0f, 0f, 1.5f);
    static readonly int RoarTrigger = Animator.StringToHash("RoarTrigger");
    readonly Harmony harmony = new(Plugin.PLUGIN_GUID + ".CompatTests");

    /// <summary>The mod's flag as Awake sets it where BepInEx lists the mod, cleared after the test.</summary>
    void Listed(Action<bool> flag)
    {
        flag(true);
        AfterTest(() => flag(false));
    }

    /// <summary>A compat patch class applied as Awake applies it where its mod is listed, removed after the test.</summary>
    void Patch(Type compat)
    {
        harmony.CreateClassProcessor(compat).Patch();
        AfterTest(() => harmony.UnpatchAll(harmony.Id));
    }

    void LandedShip()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
    }

    /// <summary>The local player in a fresh landed round (the previous one ended), at that health.</summary>
    PlayerControllerB LandedPlayer(int health)
    {
        if (round == null) LandedShip();
        else
        {
            GameHost.Quit(round);
            StartShip();
            GameHost.Land(round);
        }
        round.LocalPlayer.health = health;
        return round.LocalPlayer;
    }

    /// <summary>The level falls back below 100 (rearming the roar) and climbs to it: the Thunderlord roars.</summary>
    void Roar()
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(95f);
        GameHost.Run(1f);
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(4f);
    }

    int Roars => round.Weather.GetComponentInChildren<ThunderlordManager>(true).thunderlordAnimationEvents.animator.triggerLog.Count(t => t == RoarTrigger);

    TemporalGearItem HeldGear()
    {
        var gear = ShipHands.Spawn<TemporalGearItem>(Bundles.Items.TemporalGear, new Vector3(0f, 0f, 1f));
        GameHost.Run(0.1f);
        ShipHands.Grab(round, gear);
        return gear;
    }

    /// <summary>The gear spun in the storm until it breaks (3 s at full spin).</summary>
    void SpinToBreak(TemporalGearItem gear)
    {
        gear.ItemActivate(true, true);
        GameHost.Run(5f);
        Assert.True(gear == null);
    }

    /// <summary>The item, spawned and held, put on the furniture through its trigger.</summary>
    GrabbableObject PutOn(Item item, InteractTrigger trigger)
    {
        var held = ShipHands.Spawn<GrabbableObject>(item, new Vector3(1f, 0f, 0f));
        ShipHands.Grab(round, held);
        GameHost.Run(0.1f);
        ShipHands.Hover(round, trigger);
        Assert.Same(trigger, round.LocalPlayer.hoveringOverTrigger);
        ShipHands.Interact(round);
        GameHost.Run(0.5f);
        return held;
    }

    static InteractTrigger LeftPan(ScalesOfJustice scales) =>
        scales.transform.Find("BalanceBeam/PivotLeftSuspension/LeftPlacementTrigger").GetComponent<InteractTrigger>();

    static string Cause(PlayerControllerB player) => Coroner.API.GetCauseOfDeath(player)?.LanguageKey;

    [Fact]
    public void CoronerGetsTheProjectsCausesOfDeathRegisteredAndSetWhenLocustsTheRustFieldOrABreakingGearKill()
    {
        Listed(on => Plugin.hasCoroner = on);
        CoronerCompat.Register();
        AfterTest(AdvancedCauseOfDeath.Registry.Clear);
        foreach (var key in new[] { "DeathEnemyLocust", "DeathEnemyCorruptLocust", "DeathEnemySawbladeLocust", "DeathHazardRustHazard", "DeathPlayerTemporalGear" })
            Assert.NotNull(AdvancedCauseOfDeath.Fetch(key));

        var player = LandedPlayer(7);
        LocustTests.Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, new Vector3(0f, 0f, 10f), 180f);
        GameHost.Run(4f);
        Assert.True(player.isPlayerDead);
        Assert.Equal("DeathEnemyLocust", Cause(player));

        player = LandedPlayer(5);
        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        GameHost.Run(2f);
        player.isInHangarShipRoom = false;
        player.transform.position = Object.FindObjectsByType<RustHazard>(FindObjectsSortMode.None)[0].transform.position;
        GameHost.Run(0.5f);
        Assert.True(player.isPlayerDead);
        Assert.Equal("DeathHazardRustHazard", Cause(player));

        player = LandedPlayer(30);
        TemporalInstabilityAPI.SetServerInstabilityLevel(50f);
        SpinToBreak(HeldGear());
        Assert.True(player.isPlayerDead);
        Assert.Equal("DeathPlayerTemporalGear", Cause(player));
    }

    [Fact]
    public void CullFactorysFarClipIsKeptByTheSkyAndItsTeleportExtenderMethodsArePatched()
    {
        Listed(on => Plugin.hasCullFactory = on);
        var file = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", "com.fumiko.CullFactory.cfg"), false);
        CullFactory.Config.CullDistanceEnabled = file.Bind("Distance", "Enabled", true);
        CullFactory.Config.CullDistance = file.Bind("Distance", "Interior", 150f);
        CullFactory.Config.SurfaceCullDistance = file.Bind("Distance", "Surface", 900f);
        AfterTest(() =>
        {
            CullFactory.Config.CullDistanceEnabled = null;
            CullFactory.Config.CullDistance = null;
            CullFactory.Config.SurfaceCullDistance = null;
        });
        Patch(typeof(CullFactoryCompat));
        LandedShip();
        var player = round.LocalPlayer;
        var camera = player.gameplayCamera;
        Assert.Equal(2000f, camera.farClipPlane);

        // CullFactory sets its surface distance as the player moves: the storm sky's distance is put back at once.
        TeleportExtender.UpdateFarPlane(player);
        Assert.Equal(2000f, camera.farClipPlane);
        // Inside, its interior distance is the one the sky keeps.
        GameHost.SetPlayerInside(round, true);
        TeleportExtender.SetInitialFarClipPlane();
        Assert.Equal(150f, camera.farClipPlane);

        // Not listed (nor patched): CullFactory's surface distance stays until the sky's next refresh.
        harmony.UnpatchAll(harmony.Id);
        Plugin.hasCullFactory = false;
        GameHost.SetPlayerInside(round, false);
        TeleportExtender.UpdateFarPlane(player);
        Assert.Equal(900f, camera.farClipPlane);
    }

    [Fact]
    public void TheRoarStartsFacilityMeltdownsMeltdownOnceWhenThatOptionIsOn()
    {
        Listed(on => Plugin.hasFacilityMeltdown = on);
        AfterTest(() => { MeltdownAPI.MeltdownStarted = false; MeltdownAPI.StartedBy.Clear(); });
        LandedShip();
        Roar();
        Assert.Equal(new[] { Owner }, MeltdownAPI.StartedBy);

        // A roar while that meltdown runs starts no other.
        Roar();
        Assert.Equal(new[] { Owner }, MeltdownAPI.StartedBy);
        // With the option off, a roar after the meltdown has ended starts none.
        MeltdownAPI.MeltdownStarted = false;
        Configure(ConfigManager.ThunderlordRoarFacilityMeltdownEnabled, false);
        Roar();
        Assert.Single(MeltdownAPI.StartedBy);
        Assert.Equal(3, Roars);
    }

    /// <summary>A replacement mod's body replacement: its model has one lit renderer.</summary>
    class ReplacementSuit : BodyReplacementBase
    {
        internal static GameObject Model;
        protected override GameObject LoadAssetsAndReturnModel() => Model;
    }

    static Material Lit(string name) => new Material(new Shader { name = "HDRP/Lit" }) { name = name };
    static bool Glitched(Renderer renderer) => renderer.sharedMaterials[0].name == "EntityGlitchOpaque";

    [Fact]
    public void ModelReplacementAPIsReplacementModelsGetTheEntityGlitch()
    {
        Patch(typeof(ModelReplacementAPICompat));
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        // Another player with the game's body model, and a replacement model put on it.
        var other = new GameObject("Player (1)").AddComponent<PlayerControllerB>();
        other.isPlayerControlled = true;
        other.playerClientId = 1;
        var body = new GameObject("ScavengerModel");
        body.transform.SetParent(other.transform, false);
        var suit = body.AddComponent<SkinnedMeshRenderer>();
        suit.sharedMaterial = Lit("Suit");
        round.StartOfRound.allPlayerScripts = new[] { round.LocalPlayer, other };
        ReplacementSuit.Model = GameObject.CreateAsset("ReplacementModel");
        ReplacementSuit.Model.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Lit("Replacement");
        var replacement = other.gameObject.AddComponent<ReplacementSuit>();
        GameHost.Land(round);

        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(2f);
        Assert.True(Glitched(replacement.replacementModel.GetComponent<Renderer>()));
        Assert.False(Glitched(suit));

        // The replacement removed, the game's own body glitches at the next level change.
        Object.Destroy(replacement);
        GameHost.Run(0.1f);
        TemporalInstabilityAPI.SetServerInstabilityLevel(95f);
        GameHost.Run(2f);
        Assert.True(Glitched(suit));
    }

    [Fact]
    public void ScandalLibsSeatedPlayersAreSparedTheShoveAndHalfTheShake()
    {
        Listed(on => Plugin.hasScandalLib = on);
        LandedShip();
        var player = round.LocalPlayer;
        player.overridePhysicsParent = new GameObject("Vehicle").AddComponent<VehicleManager>().transform;
        player.isInHangarShipRoom = false;
        var camera = player.gameplayCamera.transform;
        var rest = camera.localPosition;
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(4f);

        // The shake the seated player gets is half of what it is with ScandalLib not listed.
        var seated = camera.localPosition - rest;
        Assert.NotEqual(Vector3.zero, seated);
        Plugin.hasScandalLib = false;
        ScreenEffectsHelpers.ClearRift();
        Assert.True(Vector3.Distance(seated * 2f, camera.localPosition - rest) < 1E-5f);
        Plugin.hasScandalLib = true;
        ScreenEffectsHelpers.ClearRift();

        GameHost.Run(5f);
        Assert.Equal(Vector3.zero, player.externalForceAutoFade);
    }

    [Fact]
    public void BasedItemSavingGetsTheResonatorAndScalesSurfacesAndIgnoresTheItemsOnThem()
    {
        Listed(on => Plugin.hasBasedItemSaving = on);
        BasedItemSavingCompat.RegisterSurfaceExtensions();
        AfterTest(PlaceableObjectsSurfaceRegistry.Surfaces.Clear);
        Assert.Equal((Owner, false), PlaceableObjectsSurfaceRegistry.Surfaces[typeof(ResonatorSurface)]);
        Assert.Equal((Owner, false), PlaceableObjectsSurfaceRegistry.Surfaces[typeof(ScalesOfJustice)]);

        LandedShip();
        var scales = ShipHands.Furniture<ScalesOfJustice>(round, "Scales of Justice", ScalesPosition);
        var resonator = ShipHands.Furniture<ResonatorSurface>(round, "Resonator", new Vector3(0f, 0f, -1.5f));
        var gear = PutOn(Bundles.Items.TemporalGear, LeftPan(scales));
        var cylinder = PutOn(Bundles.Items.TuningCylinder, resonator.triggerScript);
        Assert.True(PlaceableObjectsSurfaceRegistry.IsIgnored(gear));
        Assert.True(PlaceableObjectsSurfaceRegistry.IsIgnored(cylinder));

        // Taken back off the pan, the item is BasedItemSaving's to save again.
        ShipHands.Grab(round, gear);
        GameHost.Run(0.5f);
        Assert.False(PlaceableObjectsSurfaceRegistry.IsIgnored(gear));
    }

    [Fact]
    public void WithStarlancerAIFixListedAndSpawnsUnrestrictedRiftsIgnoreInsideAndOutsideLimits()
    {
        Listed(on => Plugin.hasStarlancerAIFix = on);
        Configure(ConfigManager.TemporalRiftUnrestrictEnemySpawns, true);
        Configure(ConfigManager.TemporalRiftLocustSwarmChance, 0f);
        // Each rift's own side of the moon's enemies blacklisted: only the other side's can come out of it.
        Configure(ConfigManager.TemporalRiftInsideEnemyBlacklist, "lethal_company:hoarding_bug,lethal_company:flowerman,lethal_company:girl");
        Configure(ConfigManager.TemporalRiftOutsideEnemyBlacklist, "lethal_company:mouthdog,lethal_company:manticoil");
        LandedShip();
        TemporalInstabilityAPI.SetServerInstabilityLevel(80f);
        GameHost.Run(200f);
        // Outside enemies come out of rifts in the facility, inside ones out of those on the surface.
        var spawned = round.RoundManager.SpawnedEnemies;
        Assert.NotEmpty(spawned);
        Assert.All(spawned, e => Assert.Equal(e.enemyType.enemyName is "MouthDog" or "Manticoil", e.transform.position.y < -100f));
    }

    static readonly List<string> compatCalls = new();
    static void CompatCalled(MethodBase __originalMethod) => compatCalls.Add(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name);

    [Fact]
    public void WithNoneListedThePluginRunsTheStormWithoutCallingIntoAnyOfThem()
    {
        // The plug-in as the host loaded it, with none listed: no flag set, nothing registered, no compat patch.
        Assert.False(Plugin.hasCoroner || Plugin.hasBasedItemSaving || Plugin.hasCullFactory || Plugin.hasFacilityMeltdown
                     || Plugin.hasScandalLib || Plugin.hasStarlancerAIFix);
        foreach (var method in new[] { AccessTools.Method(typeof(TeleportExtender), "SetInitialFarClipPlane"), AccessTools.Method(typeof(TeleportExtender), "UpdateFarPlane"),
                     AccessTools.Method(typeof(BodyReplacementBase), "Awake"), AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy") })
            Assert.DoesNotContain(Plugin.PLUGIN_GUID, Harmony.GetPatchInfo(method)?.Owners ?? (IEnumerable<string>)Array.Empty<string>());
        Assert.Empty(AdvancedCauseOfDeath.Registry);
        Assert.Empty(PlaceableObjectsSurfaceRegistry.Surfaces);

        // Every call into src/Compat is recorded while the storm runs through the places that would make one.
        var counter = new Harmony(harmony.Id + ".Calls");
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.Namespace == typeof(CoronerCompat).Namespace && !t.IsDefined(typeof(CompilerGeneratedAttribute))))
            foreach (var method in AccessTools.GetDeclaredMethods(type))
                counter.Patch(method, prefix: new HarmonyMethod(typeof(CompatTests), nameof(CompatCalled)));
        AfterTest(() => counter.UnpatchAll(counter.Id));
        compatCalls.Clear();

        LandedShip();
        var player = round.LocalPlayer;
        var scales = ShipHands.Furniture<ScalesOfJustice>(round, "Scales of Justice", ScalesPosition);
        var gear = (TemporalGearItem)PutOn(Bundles.Items.TemporalGear, LeftPan(scales));
        ShipHands.Grab(round, gear);
        GameHost.SetPlayerInside(round, true);
        round.StartOfRound.CameraSwitchEvent.Invoke();
        Assert.Equal(400f, player.gameplayCamera.farClipPlane);
        GameHost.SetPlayerInside(round, false);
        // Seated in a ScandalLib vehicle, the player is shoved all the same; the roar starts no meltdown.
        player.overridePhysicsParent = new GameObject("Vehicle").AddComponent<VehicleManager>().transform;
        player.isInHangarShipRoom = false;
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(9f);
        Assert.Equal(24f, player.externalForceAutoFade.magnitude, 3);
        Assert.Empty(MeltdownAPI.StartedBy);
        // The gear's break kills the player: the game's cause of death stays.
        player.health = 30;
        SpinToBreak(gear);
        Assert.True(player.isPlayerDead);
        Assert.Null(Cause(player));

        Assert.Empty(compatCalls);
    }
}
