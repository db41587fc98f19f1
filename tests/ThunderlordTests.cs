/*
 * Runs a landed round and checks the Thunderlord, which is shown, moved and made to roar by the
 * client instability level. Each test lands on a moon filled with the objects the roar acts on,
 * sets the level through TemporalInstabilityAPI and advances time with GameHost.Run. Roars are
 * counted from the trigger log of the Thunderlord's animator, so the tests need no hook into the
 * roar code. Config switches are set before landing.
 */
using System.Linq;
using DigitalRuby.ThunderAndLightning;
using Example;
using GameNetcodeStuff;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 11: the Thunderlord rises with the client level and roars at 100 with the roar effects switched on.
public class ThunderlordTests : RoundTest
{
    /// <summary>
    /// Hashed once with the same Animator.StringToHash the trigger log records, so Roars can
    /// compare ints.
    /// </summary>
    static readonly int RoarTrigger = Animator.StringToHash("RoarTrigger");

    // The config entries the tests switch exist once the plug-in has loaded.
    public ThunderlordTests() => GameHost.LoadPlugin();

    /// <summary>
    /// Passing true includes inactive children, since the Thunderlord is hidden below level 70 but
    /// must still be found.
    /// </summary>
    ThunderlordManager Thunderlord => round.Weather.GetComponentInChildren<ThunderlordManager>(true);
    /// <summary>
    /// Counts every RoarTrigger fired since landing; other triggers in the log are ignored.
    /// </summary>
    int Roars => Thunderlord.thunderlordAnimationEvents.animator.triggerLog.Count(t => t == RoarTrigger);

    /// <summary>What the roar reaches on the moon: the facility's hazards, the apparatus, enemies, a tree, a
    /// cruiser, an item the player has carried out of the ship, the player's flashlight and helmet light.</summary>
    class Moon
    {
        public Turret Turret;
        public Landmine Landmine;
        public SteamValveHazard Valve;
        public LungProp Apparatus;
        public EnemyAI Enemy;
        public CaveDwellerAI Maneater;
        public SandWormAI Leviathan;
        public GameObject Tree;
        public VehicleController Cruiser;
        public GrabbableObject Item;
        public FlashlightItem Flashlight;
        public Animator PoweredLight;

        /// <summary>
        /// Gives each object a BoxCollider and a NetworkObject and spawns it, so the roar can find
        /// it both by physics and on the network. The layer name is resolved with
        /// LayerMask.NameToLayer.
        /// </summary>
        static T Spawn<T>(string name, Vector3 position, string layer = "Default") where T : Component
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            go.AddComponent<NetworkObject>();
            var component = go.AddComponent<T>();
            if (component is GrabbableObject item)
            {
                item.itemProperties = ScriptableObject.CreateInstance<Item>();
                // Only the plain item is marked conductive metal; the flashlight and the apparatus
                // are not.
                item.itemProperties.isConductiveMetal = item is not FlashlightItem and not LungProp;
            }
            if (component is EnemyAI enemy)
            {
                enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
                // Marked stunnable; the roar test expects stunNormalizedTimer above zero on the
                // plain enemy.
                enemy.enemyType.canBeStunned = true;
            }
            go.GetComponent<NetworkObject>().Spawn();
            return component;
        }

        public Moon(Round round)
        {
            // The turret, landmine, valve, apparatus and both facility enemies share the facility
            // position; the Leviathan, tree, cruiser, item and flashlight are placed apart on the
            // surface.
            var inside = round.FacilityPosition;
            Turret = Spawn<Turret>("Turret", inside);
            Landmine = Spawn<Landmine>("Landmine", inside);
            Valve = Spawn<SteamValveHazard>("SteamValve", inside);
            Apparatus = Spawn<LungProp>("Apparatus", inside);
            // Starts docked so the roar test can see it undocked afterwards.
            Apparatus.isLungDocked = true;
            Enemy = Spawn<EnemyAI>("Enemy", inside);
            Maneater = Spawn<CaveDwellerAI>("Maneater", inside);
            Maneater.adultContainer = new GameObject("AdultManeater");
            // The adult container starts inactive; the roar test expects it to be active.
            Maneater.adultContainer.SetActive(false);
            Leviathan = Spawn<SandWormAI>("EarthLeviathan", new Vector3(60f, 0f, 0f));
            // Registered with the RoundManager so the enemy list holds all three enemies.
            round.RoundManager.SpawnedEnemies.AddRange(new[] { Enemy, Maneater, Leviathan });
            Tree = Spawn<TerrainObstacleTrigger>("Tree", new Vector3(-20f, 0f, 0f), "Terrain").gameObject;
            Cruiser = Spawn<VehicleController>("Cruiser", new Vector3(20f, 0f, 0f), "Vehicle");
            Cruiser.mainRigidbody = Cruiser.gameObject.AddComponent<Rigidbody>();
            // With mass 200 the roar test expects a cruiser speed of 25 after the shockwave.
            Cruiser.mainRigidbody.mass = 200f;
            Item = Spawn<GrabbableObject>("Item", new Vector3(0f, 0f, 10f), "Props");
            Item.tag = "PhysicsProp";
            // The item starts in the ship room; LandOnMoon moves it out after landing.
            Item.isInShipRoom = true;
            Flashlight = Spawn<FlashlightItem>("Flashlight", Vector3.zero);
            Flashlight.flashlightBulb = Flashlight.gameObject.AddComponent<Light>();
            Flashlight.flashlightAudio = Flashlight.gameObject.AddComponent<AudioSource>();
            // 4410 samples at 44100 Hz is a 0.1 s mono clip; the roar test looks for it among the
            // flashlight's one-shots.
            Flashlight.flashlightFlicker = AudioClip.Create("Flicker", 4410, 1, 44100, false);
            Flashlight.SwitchFlashlight(true);
            var player = round.LocalPlayer;
            player.allHelmetLights = new[] { player.gameObject.AddComponent<Light>() };
            // The only helmet light is selected as index 0, so player.helmetLight is the light
            // added here.
            player.ChangeHelmetLight(0);
            PoweredLight = new GameObject("PoweredLight").AddComponent<Animator>();
            // Registered so a flicker shows up as a Flicker trigger in this animator's log.
            round.RoundManager.allPoweredLightsAnimators.Add(PoweredLight);
        }
    }

    Moon LandOnMoon()
    {
        // Moon time instability is turned off before the ship starts, and the tests then set the
        // level themselves through the API.
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        // Built after StartShip and before Land, so every target exists when the round lands.
        var moon = new Moon(round);
        GameHost.Land(round);
        // The flags below are changed only after this 0.1 s step. The moon therefore lands with
        // the item and the player in the ship.
        GameHost.Run(0.1f);
        // The player carries the item out of the ship and stands outside it.
        moon.Item.isInShipRoom = false;
        round.LocalPlayer.isInHangarShipRoom = false;
        return moon;
    }

    [Fact]
    public void TheThunderlordCirclesTheHorizonAndRisesWithTheClientLevel()
    {
        LandOnMoon();
        var thunderlord = Thunderlord;
        var visual = thunderlord.thunderlordTransform;
        Assert.False(visual.gameObject.activeInHierarchy);

        TemporalInstabilityAPI.SetServerInstabilityLevel(85f);
        GameHost.Run(4f);
        // Half way up from 70 to 100: half way in from 1900 m to 475 m, and up from -240 m to -50 m.
        Assert.True(visual.gameObject.activeInHierarchy);
        // Level 85 gives t = (85 − 70) / 30 = 0.5, so x = 1900 + 0.5 × (475 − 1900) = 1187.5 and y
        // = −240 + 0.5 × 190 = −145.
        Assert.Equal(1187.5f, visual.localPosition.x, 0);
        Assert.Equal(-145f, visual.localPosition.y, 0);
        // The Thunderlord's root follows the gameplay camera, so its distance is measured from the
        // player.
        Assert.Equal(round.LocalPlayer.gameplayCamera.transform.position, thunderlord.transform.position);
        var heading = thunderlord.thunderlordOrbitRoot.localRotation;
        GameHost.Run(2f);
        // Over 2 s the orbit turns between 1° and 2°.
        Assert.InRange(Quaternion.Angle(heading, thunderlord.thunderlordOrbitRoot.localRotation), 1f, 2f);

        // Below 70 it sinks back out of sight.
        TemporalInstabilityAPI.SetServerInstabilityLevel(60f);
        GameHost.Run(3f);
        Assert.False(visual.gameObject.activeInHierarchy);
        // The level never reached 100, so no roar was fired.
        Assert.Equal(0, Roars);
    }

    [Fact]
    public void AtOneHundredTheThunderlordRoarsWithEveryEffect()
    {
        var moon = LandOnMoon();
        var player = round.LocalPlayer;
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // The roar fires within these 4 s of reaching 100.
        GameHost.Run(4f);
        var events = Thunderlord.thunderlordAnimationEvents;
        Assert.Equal(1, Roars);
        Assert.NotEmpty(events.anticipationSource.oneShots);
        Assert.Contains(events.audioSource.oneShots, shot => events.roarClips.Contains(shot.clip));
        Assert.True(events.roarAura.playing);
        Assert.Equal(1f, round.StartOfRound.fearLevel);

        Assert.True(ThunderlordRoarHelpers.timeRushActive);
        Assert.True(moon.Landmine.hasExploded);
        Assert.Equal(TurretMode.Berserk, moon.Turret.turretMode);
        Assert.True(moon.Valve.valveHasCracked);
        Assert.False(moon.Apparatus.isLungDocked);
        Assert.True(moon.Enemy.stunNormalizedTimer > 0f);
        Assert.True(moon.Maneater.adultContainer.activeSelf);
        Assert.True(moon.Leviathan.inEmergingState);
        Assert.True(round.StartOfRound.mapScreen.LostSignalUI.activeSelf);
        Assert.False(round.StartOfRound.shipRoomLights.areLightsOn);
        Assert.True(TemporalInstabilityManager.Instance.spatialTearsRevealed);
        // Any lightning bolt in the scene that has created bolts counts as proof of the strike.
        Assert.Contains(Object.FindObjectsByType<LightningBoltPrefabScript>(FindObjectsSortMode.None), bolt => bolt.BoltsCreated > 0);
        Assert.Contains(moon.Flashlight.flashlightFlicker, moon.Flashlight.flashlightAudio.oneShots.Select(shot => shot.clip));
        Assert.Contains(Animator.StringToHash("Flicker"), moon.PoweredLight.triggerLog);
        Assert.True(player.helmetLight.enabled);

        // The shockwave rings out to the ship: the player is shoved, the cruiser pushed, the tree broken and the
        // item turned.
        GameHost.Run(5f);
        Assert.Equal(24f, player.externalForceAutoFade.magnitude, 3);
        Assert.Equal(25f, moon.Cruiser.mainRigidbody.velocity.magnitude, 3);
        Assert.True(moon.Tree == null);
        Assert.NotNull(moon.Item.GetComponent<ItemEffect>());

        // The monitors come back after 12 seconds.
        GameHost.Run(8f);
        Assert.False(round.StartOfRound.mapScreen.LostSignalUI.activeSelf);
        Assert.Equal(1, Roars);
    }

    [Fact]
    public void RoarEffectsSwitchedOffInConfigDoNotRun()
    {
        // Only the landmine, ship light, lost-signal and shockwave switches are turned off. The
        // turret still goes berserk, which shows that the other effects keep running.
        Configure(ConfigManager.ThunderlordRoarLandminesEnabled, false);
        Configure(ConfigManager.ThunderlordRoarShipLightsEnabled, false);
        Configure(ConfigManager.ThunderlordRoarLostSignalEnabled, false);
        Configure(ConfigManager.ThunderlordRoarShockwaveEnabled, false);
        var moon = LandOnMoon();
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // 9 s covers the roar and the shockwave window of the full-effect test.
        GameHost.Run(9f);
        Assert.Equal(TurretMode.Berserk, moon.Turret.turretMode);
        Assert.False(moon.Landmine.hasExploded);
        Assert.True(round.StartOfRound.shipRoomLights.areLightsOn);
        Assert.False(round.StartOfRound.mapScreen.LostSignalUI.activeSelf);
        Assert.Equal(Vector3.zero, round.LocalPlayer.externalForceAutoFade);
        Assert.False(moon.Tree == null);
    }

    [Fact]
    public void ItRoarsOncePerClimbToOneHundred()
    {
        LandOnMoon();
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(4f);
        Assert.Equal(1, Roars);

        // Reaching 100 again without falling back: no second roar.
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // The level stays at 100 or above the whole time, so the roar is not rearmed.
        TemporalInstabilityAPI.IncreaseServerInstability(5f);
        GameHost.Run(4f);
        Assert.Equal(1, Roars);

        // Falling back below 100 rearms it.
        TemporalInstabilityAPI.SetServerInstabilityLevel(95f);
        // One second at 95 is enough to rearm the roar.
        GameHost.Run(1f);
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        GameHost.Run(4f);
        Assert.Equal(2, Roars);
    }

    [Fact]
    public void TheTimeBreakScramblesTheClockThenLeavesItWhereItWas()
    {
        LandOnMoon();
        var clock = round.TimeOfDay;
        clock.globalTime = 500f;
        // The 0.1 s step lets the clock apply globalTime = 500 before the start values are taken.
        GameHost.Run(0.1f);
        float start = clock.globalTime, startOfDay = clock.normalizedTimeOfDay, earliest = startOfDay;
        TemporalInstabilityAPI.SetServerInstabilityLevel(100f);
        // The callback runs on each step and keeps the lowest normalized time of day seen.
        GameHost.Run(12f, _ => earliest = Mathf.Min(earliest, clock.normalizedTimeOfDay));
        // Over the last two in-game hours.
        Assert.InRange(earliest, startOfDay - 2f / clock.numberOfHours, startOfDay - 0.05f);
        Assert.False(ThunderlordRoarHelpers.timeRushActive);
        // After the break, globalTime has advanced by the 12 s that were run, within −0.11 and
        // +0.01 s.
        Assert.InRange(clock.globalTime, start + 12f - 0.11f, start + 12f + 0.01f);
    }
}
