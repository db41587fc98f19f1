using System.Collections.Generic;
using System.Linq;
using Dawn;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 12: temporal rifts and their enemy waves.
public class RiftTests : RoundTest
{
    void Land(float level)
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
    }

    static TemporalRift[] Rifts() => Object.FindObjectsByType<TemporalRift>(FindObjectsSortMode.None);

    static void RunUntil(float seconds, System.Func<bool> done)
    {
        for (float t = 0f; t < seconds && !done(); t += GameHost.FrameSeconds) GameHost.Run(GameHost.FrameSeconds);
    }

    static TemporalRift WaitForRift(float seconds)
    {
        RunUntil(seconds, () => Rifts().Length > 0);
        return Rifts().FirstOrDefault();
    }

    static string[] Spawned(Round round) => round.RoundManager.SpawnedEnemies.Select(e => e.enemyType.enemyName).ToArray();

    [Fact]
    public void RiftsOpenFromThirtyFiveSendLocustWavesAndCloseWhenTheirPowerIsSpent()
    {
        Land(30f);
        Configure(ConfigManager.TemporalRiftLocustSwarmChance, 1f);
        Configure(ConfigManager.TemporalRiftMinimumLocustWaveSize, 3);
        Configure(ConfigManager.TemporalRiftMaximumLocustWaveSize, 3);
        Configure(ConfigManager.TemporalRiftMinimumEnemyPowerBudget, 3f);
        Configure(ConfigManager.TemporalRiftMaximumEnemyPowerBudget, 3f);
        // The director starts once the rift and tear placements are built (at most about 110 s).
        GameHost.Run(150f);
        Assert.Empty(Rifts());

        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        var rift = WaitForRift(30f);
        Assert.NotNull(rift);
        var scan = rift.GetComponentInChildren<ScanNodeProperties>();
        Assert.Equal("Power: 3 / 3", scan.subText);

        // One wave of three locusts (1 power each) spends the budget: the rift closes and despawns.
        string last = scan.subText;
        GameHost.Run(60f, _ => { if (rift != null) last = scan.subText; });
        Assert.True(rift == null);
        Assert.Equal("Power: 0 / 3", last);
        // Locusts only, those whose level is reached (the Sawblade Locust's 80 is not).
        Assert.NotEmpty(Spawned(round));
        Assert.All(Spawned(round), name => Assert.Contains(name, new[] { "Locust", "Corrupt Locust" }));
    }

    [Fact]
    public void RegularWavesComeOnlyFromTheMoonListWithoutBlacklistedDisabledOrMaxedEnemies()
    {
        Land(80f);
        Configure(ConfigManager.TemporalRiftLocustSwarmChance, 0f);
        // An enemy the moon does not list, and one of the moon's enemies whose spawning is disabled.
        var offMoon = ScriptableObject.CreateInstance<EnemyType>();
        offMoon.enemyName = "Nutcracker";
        offMoon.PowerLevel = 1f;
        offMoon.enemyPrefab = round.Moon.Enemies[0].enemyType.enemyPrefab;
        var nutcracker = NamespacedKey<DawnEnemyInfo>.From("lethal_company", "nutcracker");
        LethalContent.Enemies.Register(new DawnEnemyInfo(nutcracker, offMoon, inside: new DawnEnemyLocationInfo(1)));
        var flowerman = round.Moon.Enemies.Single(e => e.enemyType.enemyName == "Flowerman").enemyType;
        flowerman.spawningDisabled = true;
        // And one at its max count, with the option to respect it.
        Configure(ConfigManager.TemporalRiftRespectEnemyMaxCount, true);
        var mouthDog = round.Moon.OutsideEnemies.Single().enemyType;
        int spawnedBefore = mouthDog.numberSpawned;
        mouthDog.numberSpawned = mouthDog.MaxCount;
        try
        {
            // Outside rifts have nothing to send: run until an inside rift has sent its first wave.
            RunUntil(1000f, () => Spawned(round).Length > 0);
        }
        finally
        {
            LethalContent.Enemies.Remove(nutcracker);
            flowerman.spawningDisabled = false;
            mouthDog.numberSpawned = spawnedBefore;
        }
        // Girl is on the inside blacklist and Manticoil on the outside one by default.
        Assert.NotEmpty(Spawned(round));
        Assert.All(Spawned(round), name => Assert.Equal("Hoarding bug", name));
        // Each rift rolls its own budget.
        var budgets = new HashSet<string>();
        RunUntil(600f, () =>
        {
            foreach (var rift in Rifts()) budgets.Add(rift.GetComponentInChildren<ScanNodeProperties>().subText.Split('/')[1]);
            return budgets.Count > 1;
        });
        Assert.True(budgets.Count > 1);
    }

    [Fact]
    public void StandingInARiftRaisesTheClientLevelAndShakesTheCamera()
    {
        Land(60f);
        var rift = WaitForRift(150f);
        GameHost.Run(1f);
        var camera = round.LocalPlayer.gameplayCamera.transform;
        var rest = camera.localPosition;
        GameHost.Run(1f, _ => Assert.Equal(rest, camera.localPosition));
        round.LocalPlayer.isInHangarShipRoom = false;
        round.LocalPlayer.transform.position = rift.transform.position;
        float shake = 0f;
        GameHost.Run(5f, _ => shake = Mathf.Max(shake, (camera.localPosition - rest).magnitude));
        Assert.Equal(100f, Client(), 1);
        Assert.Equal(60f, Server(), 1);
        Assert.InRange(shake, 0.001f, 0.085f * 1.415f);

        round.LocalPlayer.transform.position = Vector3.zero;
        GameHost.Run(3f);
        Assert.Equal(60f, Client(), 1);
        Assert.Equal(rest, camera.localPosition);
    }
}
