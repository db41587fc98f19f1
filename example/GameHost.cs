// The host's part, which BepInEx and the game play for the real plug-in: loading the plug-in, then the game's
// own round (host start, ship scene, a moon, landing, the day, leaving), on the stand-ins.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DigitalRuby.ThunderAndLightning;
using GameNetcodeStuff;
using TemporalStormWeather;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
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
        /// <summary>The Temporal Storm's effect object in the ship scene, inactive until the weather runs.</summary>
        public GameObject Weather;
        /// <summary>The root of the moon's own scene (its sun and its sky and fog volume), loaded while landed.</summary>
        public GameObject Level;
        /// <summary>The ship's own hum, a looping sound on the ship.</summary>
        public AudioSource ShipAmbience;
        /// <summary>Where the facility's interior lies (the player is inside the factory there).</summary>
        public Vector3 FacilityPosition = new Vector3(0f, -200f, 0f);
    }

    public static class GameHost
    {
        public static Plugin Plugin { get; private set; }
        public const float FrameSeconds = 0.1f;
        /// <summary>The game's item list asset (an item's place in it is its id in the save file).</summary>
        public static readonly AllItemsList AllItems = ScriptableObject.CreateInstance<AllItemsList>();

        /// <summary>BepInEx's part: the config folder, the bundle files beside the plug-in, the plug-in list (with any
        /// optional mods named) and the plug-in's GameObject, whose Awake runs as the component is added.</summary>
        public static Plugin LoadPlugin(params string[] otherPluginGuids)
        {
            if (Plugin != null) return Plugin;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "TemporalStormWeather-" + Environment.ProcessId, "BepInEx");
            Bundles.Assets.Install();
            // The content library adds the items it registered to the game's item list.
            AllItems.itemsList.AddRange(Dawn.LethalContent.Items.Values.Select(info => info.Item));
            foreach (var guid in otherPluginGuids)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            var manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<Plugin>();
            Chainloader.PluginInfos[MyPluginInfo.PLUGIN_GUID] = Plugin.Info;
            return Plugin;
        }

        /// <summary>A blank clip of that many seconds (the game's sounds are not needed to hear nothing).</summary>
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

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
            // The weather's effect object is put in the ship scene as it loads (its Awake runs, no round yet) and
            // stays there, inactive, until a moon with the storm.
            round.Weather = Object.Instantiate(Bundles.Assets.TemporalStorm.EffectObject);
            round.Weather.SetActive(true);
            round.Weather.SetActive(false);

            var systems = new GameObject("Systems");
            systems.AddComponent<NetworkObject>();
            round.StartOfRound = systems.AddComponent<StartOfRound>();
            round.RoundManager = systems.AddComponent<RoundManager>();
            round.TimeOfDay = systems.AddComponent<TimeOfDay>();
            round.SoundManager = System<SoundManager>(systems);
            round.HUDManager = System<HUDManager>(systems);
            systems.GetComponent<NetworkObject>().Spawn();
            round.StartOfRound.gameStats.daysSpent = daysSpent;
            round.StartOfRound.allItemsList = AllItems;
            round.SoundManager.musicSource = System<AudioSource>(round.SoundManager.gameObject);
            round.SoundManager.ambienceAudio = System<AudioSource>(round.SoundManager.gameObject);
            round.SoundManager.localAmbienceAudio = System<AudioSource>(round.SoundManager.gameObject);
            round.TimeOfDay.TimeOfDayMusic = System<AudioSource>(round.TimeOfDay.gameObject);
            round.HUDManager.controlTipLines = Enumerable.Range(0, 4).Select(i => System<TextMeshProUGUI>(round.HUDManager.gameObject)).ToArray();
            round.StartOfRound.unlockablesList = Bundles.Furniture.ShipUnlockables;
            round.SoundManager.ambientClips = new[] { Clip("LevelAmbience", 4f) };
            round.SoundManager.outsideMusicClips = new[] { Clip("OutsideMusic", 60f) };
            round.TimeOfDay.timeOfDayCues = new[] { Clip("NoonCue", 8f), Clip("SundownCue", 8f), Clip("NightCue", 8f) };
            round.HUDManager.tipsPanelHeader = System<TextMeshProUGUI>(round.HUDManager.gameObject);
            round.HUDManager.tipsPanelBody = System<TextMeshProUGUI>(round.HUDManager.gameObject);

            // The ship: its room bounds and landing spot.
            var ship = new GameObject("HangarShip");
            var bounds = System<BoxCollider>(ship);
            bounds.isTrigger = true;
            bounds.size = new Vector3(16f, 8f, 8f);
            bounds.transform.localPosition = new Vector3(0f, 4f, 0f);
            round.StartOfRound.shipBounds = bounds;
            round.StartOfRound.shipLandingPosition = ship.transform;
            round.StartOfRound.elevatorTransform = ship.transform;
            round.ShipAmbience = System<AudioSource>(ship);
            round.ShipAmbience.clip = Clip("ShipHum", 10f);
            round.ShipAmbience.loop = true;
            round.ShipAmbience.Play();
            round.RoundManager.mapPropsContainer = new GameObject("Environment");

            // The ship's lights, its map screen with the Lost Signal screen, and the stormy weather's targeted
            // lightning (inactive until a moon is stormy).
            round.StartOfRound.shipRoomLights = System<ShipLights>(ship);
            round.StartOfRound.mapScreen = System<ManualCameraRenderer>(ship);
            round.StartOfRound.mapScreen.LostSignalUI = new GameObject("LostSignalUI");
            round.StartOfRound.mapScreen.LostSignalUI.transform.SetParent(round.StartOfRound.mapScreen.transform, false);
            round.StartOfRound.mapScreen.LostSignalUI.SetActive(false);
            var stormy = System<StormyWeather>(round.TimeOfDay.gameObject);
            var thunder = stormy.targetedThunder = System<LightningBoltPrefabScript>(stormy.gameObject);
            thunder.Source = new GameObject("Source");
            thunder.Source.transform.SetParent(thunder.transform, false);
            thunder.Destination = new GameObject("Destination");
            thunder.Destination.transform.SetParent(thunder.transform, false);
            stormy.targetedStrikeAudio = System<AudioSource>(stormy.gameObject);
            stormy.explosionEffectParticle = System<ParticleSystem>(stormy.gameObject);
            stormy.gameObject.SetActive(false);

            // The local player, with its camera.
            var playerObject = new GameObject("Player") { layer = LayerMask.NameToLayer("Player"), tag = "Player" };
            playerObject.AddComponent<NetworkObject>();
            var player = playerObject.AddComponent<PlayerControllerB>();
            var body = playerObject.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            var camera = System<Camera>(playerObject);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = camera;
            player.cursorTip = System<TextMeshProUGUI>(round.HUDManager.gameObject);
            player.cursorIcon = System<UnityEngine.UI.Image>(round.HUDManager.gameObject);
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

            // The moon's scene: the game's sun (its texture and eclipse parts) and the level's sky and fog volume.
            round.Level = new GameObject(round.Moon.sceneName);
            SceneManager.MoveGameObjectToScene(round.Level, SceneManager.CreateScene(round.Moon.sceneName));
            var sun = new GameObject("SunAnimContainer");
            sun.transform.SetParent(round.Level.transform, false);
            sun.AddComponent<animatedSun>();
            foreach (var part in new[] { "SunTexture", "EclipseObject" }) new GameObject(part).transform.SetParent(sun.transform, false);
            var fog = new GameObject("Sky and Fog Global Volume");
            fog.transform.SetParent(round.Level.transform, false);
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.components.Add(ScriptableObject.CreateInstance<Fog>());
            fog.AddComponent<Volume>().profile = profile;
        }

        /// <summary>The lever is pulled, the level loads and the ship lands: the weather's effect object is enabled.</summary>
        public static void Land(Round round)
        {
            round.StartOfRound.StartGame();
            LoadLevel(round);
            round.StartOfRound.ShipHasLanded();
            round.Weather.SetActive(true);
            round.RoundManager.SyncScrapValuesClientRpc(new NetworkObjectReference[0], new int[0]);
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
            if (round.Level != null) Object.Destroy(round.Level);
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
