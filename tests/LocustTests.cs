using System.Linq;
using Dawn;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 23: the Locust, Sawblade Locust and Corrupt Locust.
public class LocustTests : RoundTest
{
    /// <summary>The enemy RoundManager spawns from the type registered under that key.</summary>
    internal static T Spawn<T>(NamespacedKey<DawnEnemyInfo> key, Vector3 position, float yRotation = 0f) where T : EnemyAI
    {
        Assert.True(LethalContent.Enemies.TryGetValue(key, out var info));
        Assert.True(RoundManager.Instance.SpawnEnemyGameObject(position, yRotation, -1, info.EnemyType).TryGet(out var enemy));
        return enemy.GetComponent<T>();
    }

    /// <summary>Whether the enemy's animator last entered that state.</summary>
    internal static bool Plays(EnemyAI enemy, string state) =>
        enemy.creatureAnimator.currentState.TryGetValue(0, out var hash) && hash == Animator.StringToHash(state);

    /// <summary>The local player in slot 2: the one in slot 1 has left, one other player is still connected.</summary>
    internal static void LocalPlayerInSlotTwo(Round round)
    {
        round.StartOfRound.allPlayerScripts = new[] { new GameObject("Host").AddComponent<GameNetcodeStuff.PlayerControllerB>(),
            new GameObject("Left").AddComponent<GameNetcodeStuff.PlayerControllerB>(), round.LocalPlayer };
        round.StartOfRound.connectedPlayersAmount = 1;
    }

    static bool Sleeps(LocustEnemyBase locust) => Plays(locust, "Base Layer.sleep");

    Vector3 Facility(float x, float z) => round.FacilityPosition + new Vector3(x, 0f, z);

    void Land()
    {
        Random.InitState(11);
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
    }

    [Fact]
    public void LocustChasesAPlayerInSightAndBitesWithMauling()
    {
        Land();
        round.LocalPlayer.health = 7;
        Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, new Vector3(0f, 0f, 10f), 180f);
        GameHost.Run(4f);
        Assert.True(round.LocalPlayer.isPlayerDead);
        Assert.Equal(CauseOfDeath.Mauling, round.LocalPlayer.causeOfDeath);
    }

    [Fact]
    public void SawbladeLocustSawsThePlayerInItsZone()
    {
        Land();
        round.LocalPlayer.health = 15;
        var locust = Spawn<SawbladeLocustEnemyAI>(Keys.SawbladeLocustEnemyInfo, new Vector3(0f, 0f, 10f), 180f);
        GameHost.Run(4f);
        Assert.True(round.LocalPlayer.isPlayerDead);
        Assert.Equal(CauseOfDeath.Snipped, round.LocalPlayer.causeOfDeath);
        Assert.Contains(locust.creatureSFX.oneShots, s => s.clip.name == "SawbladeLocustSaw");
    }

    [Fact]
    public void CorruptLocustLeapsOntoTheFaceAndDrills()
    {
        Land();
        var player = round.LocalPlayer;
        var locust = Spawn<CorruptLocustEnemyAI>(Keys.CorruptLocustEnemyInfo, new Vector3(0f, 0f, 8f), 180f);
        GameHost.Run(2.5f);
        // On the face: in front of the player's camera, its agent off.
        Assert.True(Vector3.Distance(locust.transform.position, player.gameplayCamera.transform.TransformPoint(new Vector3(0f, -1.15f, 1.35f))) < 0.01f);
        Assert.False(locust.agent.enabled);
        Assert.InRange(player.health, 80, 95);
        player.health = 5;
        GameHost.Run(1f);
        Assert.True(player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Stabbing, player.causeOfDeath);
        // A dead player is let go.
        Assert.True(locust.agent.enabled);
    }

    [Fact]
    public void LocustsSettleAtTheirDenToSleepAndTheStormsWarningsWakeThem()
    {
        Land();
        var den = Facility(0f, 0f);
        var locusts = new[] { den, Facility(8f, 4f), Facility(-8f, -4f) }.Select(p => Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, p)).ToArray();
        GameHost.Run(35f);
        var sleepers = locusts.Where(Sleeps).ToArray();
        Assert.NotEmpty(sleepers);
        // They rest within the den's safe range (18 m, the first locust's spawn point inside).
        Assert.All(sleepers, l => Assert.InRange(Vector3.Distance(l.transform.position, den), 4f, 19f));
        // Each warning tier the storm enters wakes each sleeper by its chance (25%, 55%, 85%).
        foreach (var level in new[] { 30f, 60f, 95f })
        {
            TemporalInstabilityAPI.SetServerInstabilityLevel(level);
            GameHost.Run(2f);
        }
        Assert.Contains(sleepers, l => !Sleeps(l));
    }

    [Fact]
    public void PlayersOutOfReachAreNotChasedAndAStunnedLocustDoesNotAttack()
    {
        Land();
        var player = round.LocalPlayer;
        LocalPlayerInSlotTwo(round);
        GameHost.SetPlayerInside(round, true);
        var locust = Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, Facility(0f, 4f), 180f);
        // In sight but outside the facility as far as the game knows, or dead: no target.
        player.isInsideFactory = false;
        GameHost.Run(1f);
        Assert.Null(locust.targetPlayer);
        player.isInsideFactory = true;
        player.isPlayerDead = true;
        GameHost.Run(1f);
        Assert.Null(locust.targetPlayer);
        player.isPlayerDead = false;
        // Stunned for 3 s, it neither chases nor bites until the stun runs out.
        locust.SetEnemyStunned(true, 3f);
        GameHost.Run(2.5f);
        Assert.Equal(100, player.health);
        GameHost.Run(2.5f);
        Assert.Equal(93, player.health);
    }

    [Fact]
    public void HitsHurtALocustUntilItDiesAndACalmOneComesToSeeTheBody()
    {
        Land();
        var player = round.LocalPlayer;
        var hit = Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, Facility(0f, 0f));
        var other = Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, Facility(8f, 0f));
        GameHost.Run(1f);
        hit.HitEnemy(1, player, true);
        Assert.Equal(1, hit.enemyHP);
        Assert.Same(player, hit.targetPlayer);
        Assert.True(Plays(hit, "Base Layer.hurt"));
        Assert.Contains(hit.creatureVoice.oneShots, s => s.clip.name == "LocustHurt");
        hit.HitEnemy(1, player, true);
        Assert.True(hit.isEnemyDead);
        Assert.True(Plays(hit, "Base Layer.die"));
        GameHost.Run(4.5f);
        Assert.InRange(Vector3.Distance(other.transform.position, hit.transform.position), 1f, 1.6f);
        Assert.True(Plays(other, "Base Layer.investigate"));
    }

    [Fact]
    public void LocustsIgnoreNoisesNearOtherEnemiesAndEyelessDogsIgnoreLocusts()
    {
        Land();
        var locust = Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, Facility(0f, 0f));
        var bell = Spawn<BellEnemyAI>(Bundles.Enemies.BellEnemyInfo, Facility(12f, 0f));
        GameHost.Run(1f);
        // A noise within 4 m of another living enemy, or a quiet one, is let be; a loud one elsewhere is looked into.
        var noise = Facility(-10f, 6f);
        locust.DetectNoise(bell.transform.position + new Vector3(0f, 0f, 3.5f), 1f);
        locust.DetectNoise(noise, 0.6f);
        GameHost.Run(0.4f);
        Assert.False(locust.moveTowardsDestination);
        locust.DetectNoise(noise, 1f);
        GameHost.Run(0.4f);
        Assert.Equal(noise, locust.destination);

        // An Eyeless Dog doesn't bite a locust it runs into, nor hunt a noise at one; it does both to other enemies.
        var dog = new GameObject("MouthDog").AddComponent<MouthDogAI>();
        dog.OnCollideWithEnemy(null, locust);
        Assert.Equal(2, locust.enemyHP);
        dog.DetectNoise(locust.transform.position + Vector3.forward, 1f);
        Assert.False(dog.moveTowardsDestination);
        dog.OnCollideWithEnemy(null, bell);
        Assert.Equal(4, bell.enemyHP);
        dog.DetectNoise(noise, 1f);
        Assert.Equal(noise, dog.destination);
    }
}
