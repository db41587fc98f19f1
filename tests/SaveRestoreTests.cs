using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json.Linq;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 16: Rustic and Temporal ship scrap saved with the game and restored when the save loads.
public class SaveRestoreTests : RoundTest
{
    static string SavePath => GameNetworkManager.Instance.SaveFilePath;

    /// <summary>A storm day: the first item turns Rustic at 20 and is carried into the ship; then Temporal is forced on
    /// the others outside (non-conductive ones spawn while it is forced) and they are carried in too. The game is saved
    /// and the session ends. Gives how each item looked in the ship.</summary>
    Dictionary<string, object> PlayAndSave(params (string name, bool conductive, bool dawn)[] scrap)
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        var savePath = SavePath;
        AfterTest(() => File.Delete(savePath));
        Vector3 Outside(int i) => new Vector3(30f + 10f * i, 0.5f, 0f);
        var items = new GrabbableObject[scrap.Length];
        for (int i = 0; i < scrap.Length; i++)
            if (scrap[i].conductive) items[i] = TestScrap.Spawn(TestScrap.Item(scrap[i].name, true, scrap[i].dawn), Outside(i), 80 + i * 10);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(20f);
        TestScrap.Carry(round, items[0], new Vector3(-7f, 1f, 0f), intoShip: true);
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.Temporal);
        for (int i = 0; i < scrap.Length; i++)
            if (!scrap[i].conductive) items[i] = TestScrap.Spawn(TestScrap.Item(scrap[i].name, false, scrap[i].dawn), Outside(i), 80 + i * 10);
        GameHost.Run(0.2f);
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.None);
        for (int i = 1; i < items.Length; i++) TestScrap.Carry(round, items[i], new Vector3(-7f + 14f * i / (items.Length - 1), 1f, 0f), intoShip: true);
        var looks = items.ToDictionary(item => item.itemProperties.itemName, Look);
        GameHost.Leave(round);
        GameNetworkManager.Instance.SaveGame();
        GameHost.Quit(round);
        return looks;
    }

    static object Look(GrabbableObject item) => (TestScrap.Mode(item), item.scrapValue, TestScrap.Header(item),
        TestScrap.Shader(item, "_TemporalRustAmount"), TestScrap.Shader(item, "_TemporalItemSeed"), TestScrap.Shader(item, "_TemporalItemVisualActive"));

    static GrabbableObject Loaded(string name) =>
        Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Single(item => item.itemProperties.itemName == name);

    [Fact]
    public void ShipScrapComesBackFromTheSaveWithItsModeValueAndLook()
    {
        var looks = PlayAndSave(("Large axle", true, true), ("Gold bar", true, true), ("Toy cube", false, true));
        Assert.Equal((TemporalStormItemMode.Rustic, 56, "Rustic Large axle"), Short(looks["Large axle"]));
        Assert.Equal((TemporalStormItemMode.Temporal, 135, "Temporal Gold bar"), Short(looks["Gold bar"]));
        Assert.Equal((TemporalStormItemMode.Temporal, 150, "Temporal Toy cube"), Short(looks["Toy cube"]));

        // The next session loads the save.
        StartShip();
        foreach (var (name, look) in looks) Assert.Equal(look, Look(Loaded(name)));

        // The restored Rustic axle (base 80) carried out and turned Temporal is worth its base x the Temporal multiplier.
        GameHost.Land(round);
        TestScrap.Carry(round, Loaded("Large axle"), new Vector3(30f, 0.5f, 0f), intoShip: false);
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.Temporal);
        GameHost.Run(0.2f);
        TemporalInstabilityManager.SetForcedItemMode(TemporalStormItemMode.None);
        Assert.Equal(TemporalStormItemMode.Temporal, TestScrap.Mode(Loaded("Large axle")));
        Assert.Equal(Mathf.RoundToInt(80 * ItemEffectHelpers.Settings.TemporalScrapValueMultiplier), Loaded("Large axle").scrapValue);
    }

    static (TemporalStormItemMode, int, string) Short(object look)
    {
        var (mode, value, header, _, _, _) = ((TemporalStormItemMode, int, string, float, float, float))look;
        return (mode, value, header);
    }

    [Fact]
    public void TheSavedListRestoresItemsWithoutTheirOwnDataButNotByABadKeyNorTwice()
    {
        PlayAndSave(("Large axle", true, true), ("Gold bar", true, true), ("Cash register", true, true), ("Unlisted gadget", true, false));
        // Edit the save: the axle and the gold bar lose their own entries (the gold bar's listed key no longer parses);
        // the cash register's listed entry no longer agrees with its own.
        var save = JObject.Parse(File.ReadAllText(SavePath));
        var effectsKey = Keys.ItemEffectsSaveData.ToString();
        JObject ItemData(string name) =>
            (JObject)save["shipItems"].Single(entry => (int)entry["id"] == GameHost.AllItems.itemsList.IndexOf(TestScrap.Item(name)))["extraData"];
        Assert.Null(ItemData("Unlisted gadget")[effectsKey]);
        ItemData("Large axle").Remove(effectsKey);
        ItemData("Gold bar").Remove(effectsKey);
        var listed = JObject.Parse((string)save["savedStrings"][effectsKey]);
        var entries = listed["Items"].Cast<JObject>().ToDictionary(entry => (string)entry["ItemName"]);
        Assert.Equal(3, entries.Count);
        entries["Gold bar"]["ItemNamespacedKey"] = "gold bar";
        entries["Cash register"]["State"] = (int)TemporalStormItemMode.Rustic;
        entries["Cash register"]["ScrapValue"] = 1;
        save["savedStrings"][effectsKey] = listed.ToString();
        File.WriteAllText(SavePath, save.ToString());

        StartShip();
        Assert.Equal(TemporalStormItemMode.Rustic, TestScrap.Mode(Loaded("Large axle")));
        Assert.Equal(56, Loaded("Large axle").scrapValue);
        Assert.Equal(TemporalStormItemMode.None, TestScrap.Mode(Loaded("Gold bar")));
        Assert.Equal(TemporalStormItemMode.Temporal, TestScrap.Mode(Loaded("Cash register")));
        Assert.Equal(150, Loaded("Cash register").scrapValue);
        // Without a Dawn entry the item's effect was not saved: it comes back plain.
        Assert.Equal(TemporalStormItemMode.None, TestScrap.Mode(Loaded("Unlisted gadget")));
    }
}
