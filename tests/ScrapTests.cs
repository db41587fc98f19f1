/*
 * Builds throwaway scrap items at runtime and checks how the storm tags outdoor scrap as Rustic or
 * Temporal. TestScrap makes each named item once, adds it to the game's item list and, by default,
 * to DawnLib, then spawns server copies with a value. The tests land with moon-time instability
 * off, so the moon-time source does not raise the level. They read the mode from the ItemEffect
 * component, along with the scrap value, scan header, light colour and material floats. They also
 * cover the ship pause and catch-up, a forced mode, HUD and helmet-light text, and the roar
 * shockwave.
 */
using System.Collections.Generic;
using System.Linq;
using Dawn;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

/// <summary>The game's scrap for these tests: an item (in the game's item list, registered with DawnLib under the
/// game's namespace unless told not) whose prefab holds the item, a scan node, an HDRP/Lit mesh, a light and a prop
/// collider. Made once per name.</summary>
internal static class TestScrap
{
    /// <summary>
    /// Cache keyed by item name: a later call with other conductive or dawn flags gets the first
    /// item back unchanged.
    /// </summary>
    static readonly Dictionary<string, Item> items = new();

    internal static Item Item(string name, bool conductive = true, bool dawn = true) =>
        items.TryGetValue(name, out var made) ? made : items[name] = Make<GrabbableObject>(name, conductive, dawn).itemProperties;

    /// <summary>
    /// Builds an Item asset and a prefab around a T component. Every call adds a new entry to the
    /// game's item list, so Item's cache is the way to reuse one.
    /// </summary>
    internal static T Make<T>(string name, bool conductive, bool dawn) where T : GrabbableObject
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.isScrap = true;
        item.isConductiveMetal = conductive;
        item.canBeGrabbedBeforeGameStart = true;
        item.toolTips = new[] { "Inspect : [Z]" };
        var prefab = GameObject.CreateAsset(name);
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<AudioSource>();
        var grabbable = prefab.AddComponent<T>();
        grabbable.itemProperties = item;
        // Children are parented with worldPositionStays false, so they sit at the prefab's origin.
        GameObject Child(string childName)
        {
            var child = new GameObject(childName);
            child.transform.SetParent(prefab.transform, false);
            return child;
        }
        Child("Mesh").AddComponent<MeshRenderer>().sharedMaterial = new Material(UnityEngine.Shader.Find("HDRP/Lit"));
        Child("ScanNode").AddComponent<ScanNodeProperties>().headerText = name;
        Child("Light").AddComponent<Light>();
        item.spawnPrefab = prefab;
        GameHost.AllItems.itemsList.Add(item);
        // Registered under the vanilla namespace key; pass dawn as false to leave the item out of
        // DawnLib.
        if (dawn) LethalContent.Items.Register(new DawnItemInfo(NamespacedKey<DawnItemInfo>.From(NamespacedKey.VanillaNamespace, name), item));
        return grabbable;
    }

    /// <summary>The server spawns the scrap where it lies and gives it its value.</summary>
    internal static GrabbableObject Spawn(Item item, Vector3 position, int value = 100)
    {
        var grabbable = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity).GetComponent<GrabbableObject>();
        grabbable.NetworkObject.Spawn();
        // The default of 100 is the base the tests compare against. Rustic leaves 70 and Temporal
        // 150, and the forced-mode toy goes from 40 to 60, so the factors are 0.7 and 1.5.
        grabbable.SetScrapValue(value);
        return grabbable;
    }

    /// <summary>
    /// Items with no ItemEffect component report None, so None means untouched rather than a mode
    /// the storm set.
    /// </summary>
    internal static TemporalStormItemMode Mode(GrabbableObject item) =>
        item.TryGetComponent(out ItemEffect effect) ? effect.itemMode : TemporalStormItemMode.None;

    internal static string Header(GrabbableObject item) => item.GetComponentInChildren<ScanNodeProperties>().headerText;

    /// <summary>
    /// Reads the float from the first child renderer's shared material, by property ID.
    /// </summary>
    internal static float Shader(GrabbableObject item, string property) =>
        item.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetFloat(UnityEngine.Shader.PropertyToID(property));

    /// <summary>The player carries the item into the ship room (or out of it) and drops it there.</summary>
    internal static void Carry(Round round, GrabbableObject item, Vector3 position, bool intoShip)
    {
        item.transform.position = position;
        // The same flag goes to both SetItemInElevator arguments, so an item is either in the ship
        // room and the elevator or in neither.
        round.LocalPlayer.SetItemInElevator(intoShip, intoShip, item);
    }
}

// Job 16: Rustic and Temporal scrap.
public class ScrapTests : RoundTest
{
    /// <summary>
    /// Colours the asserts compare against, read from the mod's live settings.
    /// </summary>
    static ItemEffectState Settings => ItemEffectHelpers.Settings;

    [Fact]
    public void OutdoorConductiveScrapRustsThenRollsTemporal()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var axle = TestScrap.Item("Large axle");
        // Twenty-four outdoor axles three units apart make it likely that some roll Temporal at
        // level 100.
        var outside = Enumerable.Range(0, 24).Select(i => TestScrap.Spawn(axle, new Vector3(30f + 3f * i, 0.5f, 30f))).ToList();
        // Marked as in the ship room before landing, so it must stay untagged.
        var inShip = TestScrap.Spawn(axle, new Vector3(0f, 1f, 0f));
        inShip.isInShipRoom = true;
        // Non-conductive, so it must stay untagged and keep its value of 100.
        var toy = TestScrap.Spawn(TestScrap.Item("Toy cube", conductive: false), new Vector3(20f, 0.5f, 20f));
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(1f);
        // Scrap spawned later in the day gets the effect too.
        outside.Add(TestScrap.Spawn(axle, new Vector3(20f, 0.5f, -30f)));
        GameHost.Run(0.2f);

        Assert.All(outside, item =>
        {
            Assert.Equal(TemporalStormItemMode.Rustic, TestScrap.Mode(item));
            Assert.Equal(70, item.scrapValue);
            Assert.Equal("Rustic Large axle", TestScrap.Header(item));
            Assert.Equal("Value: $70", item.GetComponentInChildren<ScanNodeProperties>().subText);
            Assert.Equal(Settings.RustColor, item.GetComponentInChildren<Light>().color);
            Assert.Equal(0f, TestScrap.Shader(item, "_TemporalItemEffectMode"));
        });
        // Tagging an item turns off early grabbing for its whole type, which every axle shares.
        Assert.False(axle.canBeGrabbedBeforeGameStart);
        Assert.Equal(TemporalStormItemMode.None, TestScrap.Mode(inShip));
        Assert.Equal(TemporalStormItemMode.None, TestScrap.Mode(toy));
        Assert.Equal(100, toy.scrapValue);

        // Each item's seed decides its rolls at 25, 40, 65, 70 and 90.
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // Which axles roll Temporal depends on their seeds, so the test needs only one or more and
        // checks them as a group.
        var temporal = outside.Where(item => TestScrap.Mode(item) == TemporalStormItemMode.Temporal).ToList();
        Assert.NotEmpty(temporal);
        Assert.All(temporal, item =>
        {
            Assert.Equal(150, item.scrapValue);
            Assert.Equal("Temporal Large axle", TestScrap.Header(item));
            Assert.Equal(Settings.TemporalGlowColor, item.GetComponentInChildren<Light>().color);
            Assert.Equal(1f, TestScrap.Shader(item, "_TemporalItemEffectMode"));
        });
        // Axles that did not roll keep the Rustic value of 70.
        Assert.All(outside.Except(temporal), item => Assert.Equal(70, item.scrapValue));
    }

    [Fact]
    public void TheHudAndTheLightsShowTheItemsMode()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var hud = round.HUDManager;
        // Gives the HUD the three tip lines and the one scrap box the asserts read.
        TextMeshProUGUI Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();
        hud.controlTipLines = new[] { Text("Tip0"), Text("Tip1"), Text("Tip2") };
        hud.ScrapItemBoxes = new[] { new ScrapItemBox { headerText = Text("Box0") } };
        var player = round.LocalPlayer;
        // Two helmet lights, so the flashlight's type ID of 1 has its own entry to recolour.
        player.allHelmetLights = new[] { new GameObject("Helmet0").AddComponent<Light>(), new GameObject("Helmet1").AddComponent<Light>() };
        var flashlightPrefab = TestScrap.Make<FlashlightItem>("Pro-flashlight", conductive: true, dawn: true);
        flashlightPrefab.flashlightTypeID = 1;
        // The bulb is the Light child made by Make, found even if it is inactive.
        flashlightPrefab.flashlightBulb = flashlightPrefab.GetComponentInChildren<Light>(true);
        var flashlight = (FlashlightItem)TestScrap.Spawn(flashlightPrefab.itemProperties, new Vector3(30f, 0.5f, 0f), 20);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(10f);
        // Checked without running a frame, so tagging happens as soon as the level is set.
        Assert.Equal(TemporalStormItemMode.Rustic, TestScrap.Mode(flashlight));

        // Held: the control tips name it; pocketed and switched on: the helmet light takes its colour.
        flashlight.playerHeldBy = player;
        player.currentlyHeldObjectServer = player.ItemSlots[0] = flashlight;
        flashlight.SetControlTipsForItem();
        Assert.Equal("Drop Rustic Pro-flashlight : [G]", hud.controlTipLines[0].text);
        Assert.Equal("Inspect : [Z]", hud.controlTipLines[1].text);
        // Saved so the test can check that switching off puts the helmet light back.
        var helmetColour = player.allHelmetLights[1].color;
        flashlight.isPocketed = true;
        flashlight.SwitchFlashlight(true);
        Assert.Equal(Settings.RustColor, player.allHelmetLights[1].color);
        flashlight.SwitchFlashlight(false);
        Assert.Equal(helmetColour, player.allHelmetLights[1].color);

        // Brought to the ship: the collected box names it.
        flashlight.playerHeldBy = null;
        TestScrap.Carry(round, flashlight, new Vector3(0f, 1f, 0f), intoShip: true);
        GameHost.Run(0.1f);
        Assert.Equal("Rustic Pro-flashlight collected!", hud.ScrapItemBoxes[0].headerText.text);

        // The last tagged item of its type gone, it can be grabbed before the game starts again.
        Assert.False(flashlight.itemProperties.canBeGrabbedBeforeGameStart);
        Object.Destroy(flashlight.gameObject);
        GameHost.Run(0.1f);
        Assert.True(flashlight.itemProperties.canBeGrabbedBeforeGameStart);
    }

    [Fact]
    public void ItemsInTheShipPauseAndCatchUpWhenCarriedOut()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var item = TestScrap.Spawn(TestScrap.Item("Large axle"), new Vector3(30f, 0.5f, 0f));
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(10f);
        GameHost.Run(0.3f);
        // After 0.3 s at level 10, the rust has grown only part of the way to 1.
        float rust = TestScrap.Shader(item, "_TemporalRustAmount");
        Assert.InRange(rust, 0.05f, 0.2f);

        TestScrap.Carry(round, item, new Vector3(0f, 1f, 0f), intoShip: true);
        // In the ship room the item loses its radar icon and its visual flag drops to 0.
        Assert.Null(item.radarIcon);
        Assert.Equal(0f, TestScrap.Shader(item, "_TemporalItemVisualActive"));
        // Raising the level to 100 while the item is in the ship changes neither its mode nor its
        // rust, which stays at the saved amount.
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        Assert.Equal(TemporalStormItemMode.Rustic, TestScrap.Mode(item));
        Assert.Equal(rust, TestScrap.Shader(item, "_TemporalRustAmount"));

        TestScrap.Carry(round, item, new Vector3(30f, 0.5f, 0f), intoShip: false);
        // Once outside again, the rust reads the full 1 at level 100 straight away rather than
        // growing from where it paused.
        Assert.Equal(1f, TestScrap.Shader(item, "_TemporalRustAmount"));
        Assert.Equal(1f, TestScrap.Shader(item, "_TemporalItemVisualActive"));
    }

    [Fact]
    public void AForcedModeTagsOutdoorScrapAndNonConductiveScrapSpawnedWhileForced()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var cube = TestScrap.Item("Toy cube", conductive: false);
        var axle = TestScrap.Spawn(TestScrap.Item("Large axle"), new Vector3(30f, 0.5f, 0f));
        // Spawned before the forced mode and non-conductive, so it must stay None.
        var oldToy = TestScrap.Spawn(cube, new Vector3(-30f, 0.5f, 0f));
        GameHost.Land(round);
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.Temporal);
        // Spawned while the mode is forced, with value 40, so it must come out Temporal at 60,
        // which is 1.5 times 40.
        var newToy = TestScrap.Spawn(cube, new Vector3(-30f, 0.5f, 10f), 40);
        GameHost.Run(0.2f);
        // Cleared before the asserts so the forced mode stops applying to later spawns.
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.None);

        Assert.Equal(TemporalStormItemMode.Temporal, TestScrap.Mode(axle));
        Assert.Equal(150, axle.scrapValue);
        Assert.Equal(TemporalStormItemMode.Temporal, TestScrap.Mode(newToy));
        Assert.Equal(60, newToy.scrapValue);
        Assert.Equal(TemporalStormItemMode.None, TestScrap.Mode(oldToy));
    }

    [Fact]
    public void TheRoarsShockwaveTagsOutdoorItemsWithoutAnEffect()
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var axle = TestScrap.Item("Large axle");
        var fromShip = TestScrap.Spawn(axle, new Vector3(0f, 1f, 0f));
        var inFacility = TestScrap.Spawn(axle, new Vector3(2f, 1f, 0f));
        // Both start in the ship room, so landing leaves them untagged.
        fromShip.isInShipRoom = inFacility.isInShipRoom = true;
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(10f);
        // Both carried out of the ship after the storm began (one into the facility): no effect until a shockwave.
        TestScrap.Carry(round, fromShip, new Vector3(30f, 0.5f, 0f), intoShip: false);
        TestScrap.Carry(round, inFacility, round.FacilityPosition + new Vector3(30f, 0.5f, 0f), intoShip: false);
        // Flagged as in the factory here, since Carry sets only the item's place and ship-room
        // state.
        inFacility.isInFactory = true;
        Assert.Null(fromShip.GetComponent<ItemEffect>());

        var shockwave = new GameObject("Shockwave").AddComponent<ThunderlordRoarShockwave>();
        // Both effects are requested so the sweep applies item effects.
        shockwave.effects = ThunderlordRoarEffects.Shockwave | ThunderlordRoarEffects.ItemEffects;
        // A 20-unit sweep around each carried item: the outdoor one becomes Rustic at level 10
        // with value 70, and the one in the facility stays without an effect.
        shockwave.SweepItems(new Vector3(30f, 0f, 0f), 20f);
        shockwave.SweepItems(round.FacilityPosition + new Vector3(30f, 0f, 0f), 20f);
        Assert.Equal(TemporalStormItemMode.Rustic, TestScrap.Mode(fromShip));
        Assert.Equal(70, fromShip.scrapValue);
        Assert.Null(inFacility.GetComponent<ItemEffect>());
    }
}
