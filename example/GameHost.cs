// The host's part, which BepInEx and the game play for the real plug-in: loading the plug-in, then the game's
// own round (host start, ship scene, a moon, landing, the day, leaving), on the stand-ins.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TemporalStormWeather;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>The ship scene and the moon's level that the game has loaded.</summary>
    public class Round
    {
        public NetworkManager NetworkManager;
        public StartOfRound StartOfRound;
        public RoundManager RoundManager;
        public TimeOfDay TimeOfDay;
        public SoundManager SoundManager;
        public HUDManager HUDManager;
        public PlayerControllerB LocalPlayer;
        public SelectableLevel Moon;
        /// <summary>The Temporal Storm's effect object in the level, inactive until the weather runs.</summary>
        public GameObject Weather;
        /// <summary>Where the facility's interior lies (the player is inside the factory there).</summary>
        public Vector3 FacilityPosition = new Vector3(0f, -200f, 0f);
    }

    public static class GameHost
    {
        public static Plugin Plugin { get; private set; }
        public const float FrameSeconds = 0.1f;

        /// <summary>BepInEx's part: the config folder, the bundle files beside the plug-in, the plug-in list (with any
        /// optional mods named) and the plug-in's GameObject, whose Awake runs as the component is added.</summary>
        public static Plugin LoadPlugin(params string[] otherPluginGuids)
        {
            if (Plugin != null) return Plugin;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "TemporalStormWeather-" + Environment.ProcessId, "BepInEx");
            Bundles.Assets.Install();
            foreach (var guid in otherPluginGuids)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            var manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<Plugin>();
            Chainloader.PluginInfos[MyPluginInfo.PLUGIN_GUID] = Plugin.Info;
            return Plugin;
        }

        static T System<T>(GameObject parent) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>The game starts as host and loads the ship scene, with a moon whose weather is the Temporal Storm.</summary>
        public static Round StartShip(int daysSpent = 0)
        {
            LoadPlugin();
            var round = new Round();
            round.NetworkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            round.NetworkManager.StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

            var systems = new GameObject("Systems");
            systems.AddComponent<NetworkObject>();
            round.StartOfRound = systems.AddComponent<StartOfRound>();
            round.RoundManager = systems.AddComponent<RoundManager>();
            round.TimeOfDay = systems.AddComponent<TimeOfDay>();
            round.SoundManager = System<SoundManager>(systems);
            round.HUDManager = System<HUDManager>(systems);
            systems.GetComponent<NetworkObject>().Spawn();
            round.StartOfRound.gameStats.daysSpent = daysSpent;
            round.SoundManager.musicSource = System<AudioSource>(round.SoundManager.gameObject);
            round.SoundManager.ambienceAudio = System<AudioSource>(round.SoundManager.gameObject);
            round.SoundManager.localAmbienceAudio = System<AudioSource>(round.SoundManager.gameObject);
            round.TimeOfDay.TimeOfDayMusic = System<AudioSource>(round.TimeOfDay.gameObject);

            // The ship: its room bounds and landing spot.
            var ship = new GameObject("HangarShip");
            var bounds = System<BoxCollider>(ship);
            bounds.isTrigger = true;
            bounds.size = new Vector3(16f, 8f, 8f);
            bounds.transform.localPosition = new Vector3(0f, 4f, 0f);
            round.StartOfRound.shipBounds = bounds;
            round.StartOfRound.shipLandingPosition = ship.transform;
            round.StartOfRound.elevatorTransform = ship.transform;
            round.RoundManager.mapPropsContainer = new GameObject("Environment");

            // The local player, with its camera.
            var playerObject = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
            playerObject.AddComponent<NetworkObject>();
            var player = playerObject.AddComponent<PlayerControllerB>();
            var body = playerObject.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            var camera = System<Camera>(playerObject);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = camera;
            player.isPlayerControlled = true;
            player.ItemSlots = new GrabbableObject[4];
            playerObject.GetComponent<NetworkObject>().Spawn();
            round.LocalPlayer = player;
            round.StartOfRound.allPlayerScripts = new[] { player };
            round.StartOfRound.connectedPlayersAmount = 0;
            round.SoundManager.localPlayer = player;
            GameNetworkManager.Instance.localPlayerController = player;

            round.Moon = ScriptableObject.CreateInstance<SelectableLevel>();
            round.Moon.PlanetName = "41 Experimentation";
            round.Moon.sceneName = "Level1Experimentation";
            Moon.Stock(round.Moon);
            round.StartOfRound.currentLevel = round.Moon;
            Time.Step(FrameSeconds);
            return round;
        }

        /// <summary>The moon's level: outdoor ground and AI nodes around the ship, the facility below with its nodes.</summary>
        static void LoadLevel(Round round)
        {
            var level = round.RoundManager.mapPropsContainer;
            var ground = new GameObject("OutsideGround") { layer = LayerMask.NameToLayer("Room") };
            ground.transform.SetParent(level.transform, false);
            ground.AddComponent<BoxCollider>().size = new Vector3(600f, 1f, 600f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            var facility = new GameObject("Facility") { layer = LayerMask.NameToLayer("Room") };
            facility.transform.SetParent(level.transform, false);
            facility.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            facility.transform.position = round.FacilityPosition + new Vector3(0f, -0.5f, 0f);
            GameObject Node(string name, Vector3 position)
            {
                var node = new GameObject(name) { tag = name.StartsWith("Outside") ? "OutsideAINode" : "AINode" };
                node.transform.SetParent(level.transform, false);
                node.transform.position = position;
                return node;
            }
            round.RoundManager.outsideAINodes = Enumerable.Range(0, 24)
                .Select(i => Node("OutsideAINode" + i, Quaternion.Euler(0f, i * 15f, 0f) * new Vector3(0f, 0f, 40f + 8f * (i % 6)))).ToArray();
            round.RoundManager.insideAINodes = Enumerable.Range(0, 16)
                .Select(i => Node("InsideAINode" + i, round.FacilityPosition + new Vector3(-60f + 8f * i, 0f, 10f * (i % 4)))).ToArray();
        }

        /// <summary>The lever is pulled, the level loads and the ship lands: the weather's effect object is enabled.</summary>
        public static void Land(Round round)
        {
            round.StartOfRound.StartGame();
            LoadLevel(round);
            round.Weather = Object.Instantiate(Bundles.Assets.TemporalStorm.EffectObject, round.RoundManager.mapPropsContainer.transform);
            round.StartOfRound.ShipHasLanded();
            round.Weather.SetActive(true);
            Time.Step(FrameSeconds);
        }

        /// <summary>Runs the game for that many seconds, frame by frame.</summary>
        public static void Run(float seconds, Action<float> eachFrame = null)
        {
            for (float t = 0f; t < seconds - 1E-4f; t += FrameSeconds)
            {
                Time.Step(FrameSeconds);
                eachFrame?.Invoke(t);
            }
        }

        /// <summary>The player walks into the facility, or back out to the ship.</summary>
        public static void SetPlayerInside(Round round, bool inside)
        {
            round.LocalPlayer.isInsideFactory = inside;
            round.LocalPlayer.transform.position = inside ? round.FacilityPosition : Vector3.zero;
            round.LocalPlayer.isInHangarShipRoom = !inside;
        }

        /// <summary>The ship leaves: the weather's effect object is disabled and the level unloads.</summary>
        public static void Leave(Round round)
        {
            round.StartOfRound.ShipLeave();
            if (round.Weather != null) round.Weather.SetActive(false);
            round.StartOfRound.ShipHasLeft();
            foreach (Transform child in round.RoundManager.mapPropsContainer.transform) Object.Destroy(child.gameObject);
            round.Weather = null;
            Time.Step(FrameSeconds);
        }

        /// <summary>The session ends: every scene object but the plug-in's is destroyed and the host stops.</summary>
        public static void Quit(Round round)
        {
            round.NetworkManager.Shutdown();
            foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (go.transform.parent == null && go != Plugin.gameObject) Object.DestroyImmediate(go);
            Time.Step(FrameSeconds);
        }
    }
}
