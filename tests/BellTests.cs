/*
 * Tests the Bell enemy. It rings an alarm on seeing a player or when one creeps into it, raising
 * the server level and waking sleeping locusts. It follows loud noises but not quiet ones, and
 * after a hit rings for about 10 s while ignoring noises. It dies once its hit points are gone.
 * Land seeds Random and turns two other level sources off, so Server() moves only through the
 * bell.
 */
using System.Linq;
using Example;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Utils;
using UnityEngine;
using Xunit;
using static TemporalStormWeather.Tests.LocustTests;

namespace TemporalStormWeather.Tests;

// Job 24: the Bell.
public class BellTests : RoundTest
{
    /// <summary>
    /// Ringing needs both the alarm animator state and a playing child source named AlarmLoop;
    /// Single throws unless exactly one such child exists.
    /// </summary>
    static bool Ringing(BellEnemyAI bell) =>
        Plays(bell, "alarm") && bell.GetComponentsInChildren<AudioSource>().Single(s => s.gameObject.name == "AlarmLoop").isPlaying;

    Vector3 Facility(float x, float z) => round.FacilityPosition + new Vector3(x, 0f, z);

    void Land()
    {
        Random.InitState(11);
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.PlayerFacilityInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
    }

    [Fact]
    public void SeeingAPlayerTheBellRingsRaisingTheLevelAndWakingLocustsInRange()
    {
        Land();
        var locust = Spawn<LocustEnemyAI>(Keys.LocustEnemyInfo, Facility(0f, 0f));
        // 35 s lets the locust reach its sleep state before the bell is placed 3 m away.
        GameHost.Run(35f);
        Assert.True(Plays(locust, "Base Layer.sleep"));
        var bell = Spawn<BellEnemyAI>(Bundles.Enemies.BellEnemyInfo, locust.transform.position + new Vector3(0f, 0f, 3f));
        LocalPlayerInSlotTwo(round);
        GameHost.SetPlayerInside(round, true);
        round.LocalPlayer.transform.position = bell.transform.position + new Vector3(0f, 0f, 6f);
        GameHost.Run(5f);
        Assert.True(Ringing(bell));
        // 0.2 a second while it rings.
        Assert.InRange(Server(), 0.85f, 1.01f);
        Assert.False(Plays(locust, "Base Layer.sleep"));

        // A player who dies in its sight is let go: it stops ringing once its timers run out.
        round.LocalPlayer.DamagePlayer(100);
        GameHost.Run(12f);
        Assert.False(Ringing(bell));
    }

    [Fact]
    public void APlayerCreepingIntoTheBellFromBehindSetsItOff()
    {
        Land();
        GameHost.SetPlayerInside(round, true);
        round.LocalPlayer.isCrouching = true;
        var bell = Spawn<BellEnemyAI>(Bundles.Enemies.BellEnemyInfo, Facility(0f, 2f));
        GameHost.Run(1f);
        Assert.False(Ringing(bell));
        // Putting the crouched player at the bell's own position sets it off within 0.2 s.
        round.LocalPlayer.transform.position = bell.transform.position;
        GameHost.Run(0.2f);
        Assert.True(Ringing(bell));
    }

    [Fact]
    public void TheBellFollowsLoudNoisesRingsWhenHitUntilItLosesItsTargetAndEnoughHitsKillIt()
    {
        Land();
        var player = round.LocalPlayer;
        var bell = Spawn<BellEnemyAI>(Bundles.Enemies.BellEnemyInfo, Facility(0f, 0f));
        GameHost.Run(1f);
        // A quiet noise is let be; a loud one draws it there (within its 1.5 m scatter).
        bell.DetectNoise(Facility(10f, 6f), 0.6f);
        GameHost.Run(0.4f);
        // Loudness 0.6 leaves the destination more than 1.5 m from the noise; loudness 1 brings it
        // within that scatter.
        Assert.True(Vector3.Distance(bell.destination, Facility(10f, 6f)) > 1.5f);
        bell.DetectNoise(Facility(-10f, 6f), 1f);
        GameHost.Run(0.4f);
        Assert.InRange(Vector3.Distance(bell.destination, Facility(-10f, 6f)), 0f, 1.5f);

        // A hit hurts it into its alarm (the player, outside, can't be seen): it rings at least 10 s, deaf to noises.
        bell.HitEnemy(1, player, true);
        // One damage leaves 4 hit points, so it starts with 5; the later hit of 4 brings it to 0.
        Assert.Equal(4, bell.enemyHP);
        Assert.Contains(bell.creatureVoice.oneShots, s => s.clip.name == "BellHurt");
        Assert.True(Ringing(bell));
        var destination = bell.destination;
        bell.DetectNoise(Facility(20f, 20f), 1f);
        GameHost.Run(9.6f);
        Assert.True(Ringing(bell));
        Assert.Equal(destination, bell.destination);
        GameHost.Run(1f);
        // The alarm therefore ends between 9.6 and 10.6 s after the hit.
        Assert.False(Ringing(bell));
        // About 10 s of ringing at 0.2 a second gives roughly 2. The same range 2 s later shows
        // the level does not fall once ringing stops.
        Assert.InRange(Server(), 1.96f, 2.05f);
        GameHost.Run(2f);
        Assert.InRange(Server(), 1.96f, 2.05f);

        bell.HitEnemy(4, player, true);
        Assert.True(bell.isEnemyDead);
        Assert.True(Plays(bell, "die"));
        Assert.False(Ringing(bell));
    }
}
