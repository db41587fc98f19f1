/*
 * Runs the networked state of the temporal storm. A single manager holds a server-owned
 * instability level, copies it to every peer through a network variable, and passes it to
 * registered receivers; client receivers get a smoothed level that local per-source additions can
 * raise. Server coroutines raise the level from moon time, days passed, players inside the
 * facility or above an insanity threshold, and apparatus removal. Reaching 100 arms one
 * Thunderlord roar, which the server runs and then broadcasts through RPCs. The server also writes
 * rust hazard placements into a network list that every peer turns into local objects, spawns
 * networked gear piles, and drives spatial tears through reveal, open and gear RPCs.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

namespace TemporalStormWeather.TemporalStormManagers
{
    /// <summary>
    /// Expected on the prefab from TemporalStormAssets together with a NetworkObject;
    /// SpawnServerNetworkObject rejects the prefab otherwise. The last instance to run Awake
    /// becomes Instance, and every static entry point below goes through it.
    /// </summary>
    class TemporalInstabilityManager : NetworkBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when this object is still the current one, so
        /// destroying an older instance does not unset a newer one. Several static methods
        /// dereference it with ! and must only be called while a manager exists.
        /// </summary>
        public static TemporalInstabilityManager? Instance { get; private set; } = null;
        /// <summary>
        /// Remembers the spawned manager's NetworkObject so SpawnServerNetworkObject returns the
        /// existing manager instead of creating a second one. It is cleared on despawn or destroy
        /// of that same object only.
        /// </summary>
        static NetworkObject? spawnedNetworkObject = null;

        /// <summary>
        /// The rust cluster size is drawn from this inclusive range, 40 to 70, using the map seed.
        /// </summary>
        const int MinimumRustSpawnCount = 40;
        const int MaximumRustSpawnCount = 70;
        /// <summary>
        /// Half-size of the navmesh search box around a random outside AI node for rust. The inside
        /// value is used for gear piles around inside AI nodes.
        /// </summary>
        const float OutsideRustNodeSearchRadius = 48f;
        const float InsideRustNodeSearchRadius = 8f;
        /// <summary>
        /// A rust object closer than this to an earlier object in the same cluster is rejected. The
        /// check compares squared lengths, so 2 becomes 4.
        /// </summary>
        const float MinimumRustDistanceBetweenObjects = 2f;
        /// <summary>
        /// Caps both the outer loops (count times 64) and the inner position search for each
        /// object, so placement gives up rather than looping without end on a crowded or small map.
        /// </summary>
        const int RustPlacementAttemptsPerObject = 64;

        /// <summary>
        /// Server receivers get the raw server level; client receivers get the smoothed client
        /// level that includes local additions.
        /// </summary>
        readonly HashSet<ITemporalInstability> serverReceivers = new();
        readonly HashSet<ITemporalInstability> clientReceivers = new();
        /// <summary>
        /// Extra instability seen only on this peer, keyed by the caller's source object. The sum
        /// is added above the server level for client receivers.
        /// </summary>
        readonly Dictionary<object, float> clientInstabilityAdditions = new();
        readonly List<SpatialTear> spatialTears = new();
        /// <summary>
        /// Local rust GameObjects keyed by RustHazardSpawn.SpawnId, kept in step with rustSpawns by
        /// ReconcileRustObjects.
        /// </summary>
        readonly Dictionary<int, GameObject> spawnedRustObjects = new();
        /// <summary>
        /// Server-side record of networked gear piles, so ClearGearPiles can despawn them.
        /// </summary>
        readonly List<NetworkObject> spawnedGearPiles = new();
        /// <summary>
        /// Positions accepted so far in the current rust cluster, used only for the
        /// minimum-distance check. It is cleared together with the rust objects.
        /// </summary>
        readonly List<Vector3> clusterSpawnPositions = new();
        /// <summary>
        /// Scratch list reused by ReconcileRustObjects, because entries cannot be removed from
        /// spawnedRustObjects while its keys are being enumerated.
        /// </summary>
        readonly List<int> removedSpawnIds = new();
        /// <summary>
        /// Fixed hit buffer handed to HazardHelpers.FindOutsideSpawnPosition, so every placement
        /// try reuses the same array.
        /// </summary>
        readonly RaycastHit[] placementRaycastHits = new RaycastHit[16];
        /// <summary>
        /// Authoritative instability level. Only the server writes it, and every peer applies
        /// changes through OnServerInstabilityChanged.
        /// </summary>
        readonly NetworkVariable<float> serverInstabilityValue = new(0f, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// TemporalStormItemMode stored as its int value so it can sync; ForcedItemMode casts it
        /// back.
        /// </summary>
        readonly NetworkVariable<int> forcedItemModeValue = new(0, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Roar effect flags from ReadThunderlordRoarEffects, written by the server on spawn and
        /// again at each roar.
        /// </summary>
        internal readonly NetworkVariable<int> thunderlordRoarEffectsValue = new(0, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server-written list of rust placements. It is assigned in Awake, before OnNetworkSpawn
        /// subscribes to its changes.
        /// </summary>
        NetworkList<RustHazardSpawn> rustSpawns = null!;

        /// <summary>
        /// Moon-time instability grows linearly between these normalised times of day and is fully
        /// applied after the end value.
        /// </summary>
        const float moonTimeInstabilityStartNormalisedTime = 0.1f;
        const float moonTimeInstabilityEndNormalisedTime = 0.65f;

        /// <summary>
        /// Allows one roar each time the level reaches 100. It is cleared when a roar runs, and set
        /// again when the level drops below 100 or the storm stops.
        /// </summary>
        bool roarGameplayEffectsReady = true;

        /// <summary>
        /// Local copy of the server level on every peer, updated by SetLocalServerInstability. On
        /// clients it follows the network variable.
        /// </summary>
        float serverTemporalInstabilityLevel;
        /// <summary>
        /// Server-only settings copied from ConfigManager. The apparatus and player values are read
        /// on spawn; the moon-time and days-passed values are read each time the storm turns on.
        /// </summary>
        bool moonTimeInstabilityEnabled;
        float moonTimeInstabilityAmount;
        float daysPassedInstabilityAmount;
        int daysPassedInstabilityDays;
        bool apparatusInstabilityEnabled;
        float apparatusInstabilityAmount;
        bool playerFacilityInstabilityEnabled;
        float facilityInstabilityBasePerSecond;
        float facilityInstabilityPerPlayerPerSecond;
        bool playerInsanityInstabilityEnabled;
        float playerInsanityThreshold;
        float playerInsanityInstabilityPerSecond;

        /// <summary>
        /// Handles kept so CoroutineTools can stop or restart each coroutine. The moon-time, player
        /// and client transition coroutines clear their own handle when they finish.
        /// </summary>
        Coroutine? clientTransitionCoroutine;
        Coroutine? moonTimeInstabilityCoroutine;
        Coroutine? playerInstabilityCoroutine;
        Coroutine? roarServerEffectsCoroutine;
        Coroutine? roarClientEffectsCoroutine;
        Coroutine? roarSpatialTearRevealCoroutine;
        Coroutine? roarLostSignalCoroutine;
        Coroutine? roarLightsFlickerCoroutine;

        /// <summary>
        /// Level currently delivered to client receivers. It moves toward
        /// desiredClientInstabilityLevel at 100 per second and never goes below the server level.
        /// </summary>
        float clientInstabilityLevel;
        float desiredClientInstabilityLevel;
        /// <summary>
        /// Part of moonTimeInstabilityAmount already added this round, so each tick adds only the
        /// difference.
        /// </summary>
        float appliedMoonTimeInstability;
        /// <summary>
        /// When revealed is set, newly spawned tears appear revealed at once. The opening flag
        /// blocks a second OpenSpatialTearsRpc. ClearSpatialTears resets both flags.
        /// </summary>
        internal bool spatialTearsRevealed;
        bool spatialTearsOpening;
        /// <summary>
        /// Gives None when no manager exists; otherwise gives the synced mode.
        /// </summary>
        internal static TemporalStormItemMode ForcedItemMode =>
            Instance == null
                ? TemporalStormItemMode.None
                : (TemporalStormItemMode)Instance.forcedItemModeValue.Value;
        internal int SpatialTearCount => spatialTears.Count;

        /// <summary>
        /// Holding area for receivers registered while no instance exists. Awake moves them into
        /// the instance sets, and OnDestroy puts the instance's receivers back.
        /// </summary>
        static readonly HashSet<ITemporalInstability> waitingServerReceivers = new();
        static readonly HashSet<ITemporalInstability> waitingClientReceivers = new();

        /// <summary>
        /// Claims Instance and starts the client level at the desired level with no transition;
        /// with no additions yet, that equals the server level. It then adopts waiting receivers
        /// and creates the NetworkList. Adopted receivers are first pushed a level when
        /// OnNetworkSpawn applies the synced value.
        /// </summary>
        void Awake()
        {
            Instance = this;
            desiredClientInstabilityLevel = DesiredClientInstability();
            clientInstabilityLevel = desiredClientInstabilityLevel;

            serverReceivers.UnionWith(waitingServerReceivers);
            clientReceivers.UnionWith(waitingClientReceivers);

            waitingServerReceivers.Clear();
            waitingClientReceivers.Clear();
            rustSpawns = new NetworkList<RustHazardSpawn>();
        }
        /// <summary>
        /// Hands receivers back to the static waiting sets so a later manager can adopt them. It
        /// then stops every roar and instability coroutine and removes local tears, rust objects
        /// and gear pile records. Instance is cleared only if it still points here.
        /// </summary>
        public override void OnDestroy()
        {
            if (Instance == this)
            {
                waitingServerReceivers.UnionWith(serverReceivers);
                waitingClientReceivers.UnionWith(clientReceivers);
                Instance = null;
            }

            CoroutineTools.Stop(this, ref moonTimeInstabilityCoroutine);
            CoroutineTools.Stop(this, ref playerInstabilityCoroutine);
            CoroutineTools.Stop(this, ref roarServerEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarClientEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarSpatialTearRevealCoroutine);
            CoroutineTools.Stop(this, ref roarLostSignalCoroutine);
            CoroutineTools.Stop(this, ref roarLightsFlickerCoroutine);
            ThunderlordRoarHelpers.StopLostSignal();
            ThunderlordRoarHelpers.StopFlickerPoweredLights();
            ThunderlordRoarHelpers.StopTimeRush();
            ClearSpatialTears();
            ClearRustObjects();
            spawnedGearPiles.Clear();

            // Forget the spawned object only if it is this one, so the record of a different live
            // manager is kept.
            if (spawnedNetworkObject == NetworkObject)
            {
                spawnedNetworkObject = null;
            }

            base.OnDestroy();
        }
        /// <summary>
        /// Returns this peer to a calm state. Roar effects stop and tears are removed. The level is
        /// set to 0: applied locally when unspawned, ignored on a spawned client. Client additions
        /// are dropped before the client level is snapped.
        /// </summary>
        void OnDisable()
        {
            CoroutineTools.Stop(this, ref roarServerEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarClientEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarSpatialTearRevealCoroutine);
            CoroutineTools.Stop(this, ref roarLostSignalCoroutine);
            CoroutineTools.Stop(this, ref roarLightsFlickerCoroutine);
            ThunderlordRoarHelpers.StopLostSignal();
            ThunderlordRoarHelpers.StopFlickerPoweredLights();
            ThunderlordRoarHelpers.StopTimeRush();
            ClearSpatialTears();
            SetStormActive(false);
            SetTemporalInstabilityLevel(0f);
            clientInstabilityAdditions.Clear();
            SnapClientInstability();
            ChatGlitchHelpers.Reset();
        }
        /// <summary>
        /// Server entry point. It returns the manager from an earlier spawn if one is recorded, and
        /// null if the prefab is absent or incomplete. Otherwise it instantiates and spawns the
        /// prefab with destroyWithScene false, so the manager outlives scene changes.
        /// </summary>
        public static TemporalInstabilityManager? SpawnServerNetworkObject()
        {
            if (spawnedNetworkObject != null)
            {
                return spawnedNetworkObject.GetComponent<TemporalInstabilityManager>();
            }

            if (TemporalStormAssets.temporalInstabilityNetworkPrefab == null)
            {
                return null;
            }

            GameObject instance = Instantiate(TemporalStormAssets.temporalInstabilityNetworkPrefab);
            TemporalInstabilityManager? manager = instance.GetComponent<TemporalInstabilityManager>();
            NetworkObject? networkObject = instance.GetComponent<NetworkObject>();

            // Both components are required. The half-built instance is destroyed before anything
            // is spawned.
            if (manager == null || networkObject == null)
            {
                Log.Error("Temporal storm network prefab is missing its manager or network object component");
                Destroy(instance);
                return null;
            }

            // Stored before Spawn; on the server, OnNetworkSpawn stores the same object again.
            spawnedNetworkObject = networkObject;
            networkObject.Spawn(destroyWithScene: false);
            Log.Info("Spawned temporal storm network object");

            return manager;
        }

        /// <summary>
        /// The server loads config and publishes its current level and roar flags. Every peer then
        /// subscribes to the synced values and applies their current state at once: the level with
        /// an instant client snap rather than a transition, and any forced item mode on existing
        /// items. Rust objects are rebuilt at once if the storm is already active, which covers
        /// peers that spawn mid-round.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                apparatusInstabilityEnabled = ConfigManager.ApparatusInstabilityEnabled.Value;
                apparatusInstabilityAmount = ConfigManager.ApparatusInstabilityAmount.Value;
                playerFacilityInstabilityEnabled = ConfigManager.PlayerFacilityInstabilityEnabled.Value;
                facilityInstabilityBasePerSecond = ConfigManager.FacilityInstabilityBasePerSecond.Value;
                facilityInstabilityPerPlayerPerSecond = ConfigManager.FacilityInstabilityPerPlayerPerSecond.Value;
                playerInsanityInstabilityEnabled = ConfigManager.PlayerInsanityInstabilityEnabled.Value;
                playerInsanityThreshold = ConfigManager.PlayerInsanityThreshold.Value;
                playerInsanityInstabilityPerSecond = ConfigManager.PlayerInsanityInstabilityPerSecond.Value;
                spawnedNetworkObject = NetworkObject;
                // Publishes any level set before spawning, which SetTemporalInstabilityLevel kept
                // local while unspawned.
                serverInstabilityValue.Value = Utility.ClampInstability(serverTemporalInstabilityLevel);
                thunderlordRoarEffectsValue.Value = (int)ReadThunderlordRoarEffects();
            }
            serverInstabilityValue.OnValueChanged += OnServerInstabilityChanged;
            forcedItemModeValue.OnValueChanged += OnForcedItemModeChanged;
            SetLocalServerInstability(serverInstabilityValue.Value, true);
            ApplyForcedItemMode(ForcedItemMode);
            rustSpawns.OnListChanged += RustSpawnsChanged;

            if (TemporalStorm.active)
            {
                ReconcileRustObjects();
            }
        }
        /// <summary>
        /// Repeats OnDestroy's cleanup but leaves Instance and the receivers in place. The
        /// subscriptions added in OnNetworkSpawn are removed, so a later spawn does not add them
        /// twice.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            serverInstabilityValue.OnValueChanged -= OnServerInstabilityChanged;
            forcedItemModeValue.OnValueChanged -= OnForcedItemModeChanged;
            CoroutineTools.Stop(this, ref moonTimeInstabilityCoroutine);
            CoroutineTools.Stop(this, ref playerInstabilityCoroutine);
            CoroutineTools.Stop(this, ref roarServerEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarClientEffectsCoroutine);
            CoroutineTools.Stop(this, ref roarSpatialTearRevealCoroutine);
            CoroutineTools.Stop(this, ref roarLostSignalCoroutine);
            CoroutineTools.Stop(this, ref roarLightsFlickerCoroutine);
            ThunderlordRoarHelpers.StopLostSignal();
            ThunderlordRoarHelpers.StopFlickerPoweredLights();
            ThunderlordRoarHelpers.StopTimeRush();
            ClearSpatialTears();
            rustSpawns.OnListChanged -= RustSpawnsChanged;
            ClearRustObjects();
            spawnedGearPiles.Clear();

            if (spawnedNetworkObject == NetworkObject)
            {
                spawnedNetworkObject = null;
            }
        }
        /// <summary>
        /// Runs on every peer, server included, for each synced change. It uses the smooth client
        /// transition rather than a snap.
        /// </summary>
        void OnServerInstabilityChanged(float previousValue, float currentValue)
        {
            SetLocalServerInstability(currentValue, false);
        }
        void OnForcedItemModeChanged(int previousValue, int currentValue)
        {
            ApplyForcedItemMode((TemporalStormItemMode)currentValue);
        }
        /// <summary>
        /// Ignored when no manager exists or this is not the server. The change reaches every peer
        /// through forcedItemModeValue and OnForcedItemModeChanged.
        /// </summary>
        internal static void SetForcedItemMode(TemporalStormItemMode mode)
        {
            if (Instance == null || !Instance.IsServer)
            {
                return;
            }

            Instance.forcedItemModeValue.Value = (int)mode;
        }
        /// <summary>
        /// None leaves items untouched, so switching back to None does not undo an earlier mode.
        /// Any other mode is applied to every active item outside the ship room that
        /// ItemEffect.Attach accepts.
        /// </summary>
        static void ApplyForcedItemMode(TemporalStormItemMode mode)
        {
            if (mode == TemporalStormItemMode.None)
            {
                return;
            }

            foreach (GrabbableObject item in FindItems.Active(item => !item.isInShipRoom))
            {
                if (ItemEffect.Attach(item, out ItemEffect? effect))
                {
                    effect.SetMode(mode, true);
                }
            }
        }
        /// <summary>
        /// Plays ambience on every peer, host included. It is sent by SendTemporalAmbience on the
        /// server.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void PlayTemporalAmbienceRpc(int category, int clipIndex, float volume)
        {
            // This guard, repeated in each RPC below, makes a message that arrives after the
            // NetworkManager is gone or has stopped listening do nothing.
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            AudioHelpers.PlayTemporalAmbienceLocal(category, clipIndex, volume);
        }
        /// <summary>
        /// Sent by a client through TriggerThunderlordRoarEffects. The server still applies the
        /// readiness and level gates in RunThunderlordRoarEffects.
        /// </summary>
        [Rpc(SendTo.Server)]
        void TriggerThunderlordRoarEffectsRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            RunThunderlordRoarEffects();
        }
        /// <summary>
        /// Client side of a roar, sent by the server with its clock state and effect flags.
        /// Immediate effects run first with the server's timing values. The longer client coroutine
        /// is then restarted, so a new roar replaces the previous one.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void RunThunderlordRoarClientEffectsRpc(int roarEffectsValue, float startGlobalTime, float startNormalisedTime, float minimumNormalisedTime, float globalTimeSpeedMultiplier, double startNetworkTime, NetworkObjectReference apparatusReference)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            var roarEffects = (ThunderlordRoarEffects)roarEffectsValue;
            ThunderlordRoarHelpers.RunImmediateClientEffects(roarEffects, startGlobalTime, startNormalisedTime, minimumNormalisedTime, globalTimeSpeedMultiplier, startNetworkTime, apparatusReference);

            CoroutineTools.Restart(this, ref roarClientEffectsCoroutine, ThunderlordRoarHelpers.RunClientEffects(roarEffects));
            // Every active Thunderlord plays its roar screen effects and aura. Lightning plays
            // only when its flag is set; the shockwave plays only when its flag is set and the
            // manager has one.
            foreach (ThunderlordManager manager in ThunderlordManager.activeThunderlords)
            {
                if (manager == null)
                {
                    continue;
                }

                manager.thunderlordAnimationEvents.StartRoarScreenEffects();
                manager.thunderlordAnimationEvents.RoarAura();

                if ((roarEffects & ThunderlordRoarEffects.Lightning) != 0)
                {
                    CoroutineTools.Restart(manager, ref manager.thunderlordRoarLightningCoroutine, ThunderlordRoarHelpers.PlayLightning());
                }
                if ((roarEffects & ThunderlordRoarEffects.Shockwave) != 0 && manager.thunderlordRoarShockwave != null)
                {
                    manager.thunderlordRoarShockwave.Play(roarEffects);
                }
            }

            // Lost signal and light flicker start when flagged and are actively stopped otherwise,
            // so a roar with the flag off also ends one left running by an earlier roar.
            if ((roarEffects & ThunderlordRoarEffects.LostSignal) != 0)
            {
                CoroutineTools.Restart(this, ref roarLostSignalCoroutine, ThunderlordRoarHelpers.ShowLostSignal());
            }
            else
            {
                CoroutineTools.Stop(this, ref roarLostSignalCoroutine);
                ThunderlordRoarHelpers.StopLostSignal();
            }

            if ((roarEffects & ThunderlordRoarEffects.LightFlicker) != 0)
            {
                CoroutineTools.Restart(this, ref roarLightsFlickerCoroutine, ThunderlordRoarHelpers.FlickerPoweredLights());
            }
            else
            {
                CoroutineTools.Stop(this, ref roarLightsFlickerCoroutine);
                ThunderlordRoarHelpers.StopFlickerPoweredLights();
            }
        }
        /// <summary>
        /// Runs on every peer; missing or non-item references are ignored. An item that already has
        /// an ItemEffect gets the server's scrap value and is attached again. Otherwise the scrap
        /// value, floored at 0, is set before the first Attach.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        internal void AddShockwaveItemEffectRpc(NetworkObjectReference itemReference, int scrapValue)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (!itemReference.TryGet(out NetworkObject networkObject))
            {
                return;
            }

            if (!networkObject.TryGetComponent<GrabbableObject>(out GrabbableObject item))
            {
                return;
            }

            if (item.TryGetComponent<ItemEffect>(out ItemEffect? existingEffect))
            {
                existingEffect.SetAuthoritativeScrapValue(scrapValue);
                ItemEffect.Attach(item, out _);
                return;
            }

            ItemEffect.SetScrapValue(item, Mathf.Max(0, scrapValue));
            if (ItemEffect.Attach(item, out _))
            {
                Log.Debug($"Applied a shockwave item effect to {item.itemProperties.itemName}");
            }
        }
        /// <summary>
        /// Every peer receives this, but only the peer that owns the vehicle applies the impulse,
        /// so it is applied once. Cruisers magneted to the ship, or without a rigidbody, are left
        /// alone.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        internal void PushCruiserFromShockwaveRpc(NetworkObjectReference cruiserReference, Vector3 shockwavePosition, Vector3 fallbackDirection)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (!cruiserReference.TryGet(out NetworkObject networkObject))
            {
                return;
            }

            if (!networkObject.TryGetComponent<VehicleController>(out VehicleController cruiser))
            {
                return;
            }

            if (!cruiser.IsOwner || cruiser.magnetedToShip || cruiser.mainRigidbody == null)
            {
                return;
            }

            // The push is horizontal, from the shockwave toward the cruiser's centre of mass. If
            // the two nearly coincide (squared length at most 0.0001, under 0.01 units), the
            // fallback direction is used. If that is also near zero once flattened, nothing
            // happens.
            Vector3 direction = cruiser.mainRigidbody.worldCenterOfMass - shockwavePosition;
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = fallbackDirection;
                direction.y = 0f;
            }
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            // The impulse scales with mass over the reference mass, so the velocity change equals
            // ThunderlordShockwaveCruiserForce divided by ThunderlordShockwaveCruiserMass whatever
            // the cruiser weighs. For example, twice the mass gets twice the impulse.
            float massRatio = cruiser.mainRigidbody.mass / TemporalStorm.ThunderlordShockwaveCruiserMass;
            cruiser.mainRigidbody.AddForceAtPosition(massRatio * TemporalStorm.ThunderlordShockwaveCruiserForce * direction.normalized, cruiser.mainRigidbody.worldCenterOfMass, ForceMode.Impulse);
        }
        /// <summary>
        /// Builds local tears from transforms chosen by the server; a call while tears already
        /// exist is ignored. Only as many tears as the shortest of the three arrays are made: 5
        /// positions, 5 rotations and 4 widths give 4 tears. Tears spawned after a reveal appear
        /// revealed at once.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        internal void SpawnSpatialTearsRpc(Vector3[] positions, Quaternion[] rotations, float[] widths)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (spatialTears.Count > 0)
            {
                return;
            }

            TemporalStormHazardLibrary? hazardLibrary = TemporalStorm.HazardLibrary;
            if (hazardLibrary == null || hazardLibrary.SpatialTearPrefab == null)
            {
                Log.Error("Spatial Tear prefab is not assigned");
                return;
            }

            GameObject prefab = hazardLibrary.SpatialTearPrefab;
            Transform? parent = RoundManager.Instance.mapPropsContainer.transform;
            int count = Mathf.Min(Mathf.Min(positions.Length, rotations.Length), widths.Length);
            for (int i = 0; i < count; i++)
            {
                GameObject instance = Instantiate(prefab, positions[i], rotations[i], parent);
                instance.name = "SpatialTear";
                // The component may sit on a child and may be inactive. An instance without it is
                // destroyed and skipped.
                SpatialTear? spatialTear = instance.GetComponentInChildren<SpatialTear>(true);
                if (spatialTear == null)
                {
                    Log.Error("Spawned Spatial Tear prefab component is missing");
                    Destroy(instance);
                    continue;
                }

                spatialTear.SetSize(widths[i]);
                if (spatialTearsRevealed)
                {
                    spatialTear.RevealClosed();
                }
                spatialTears.Add(spatialTear);
            }

            Log.Debug($"Spawned {spatialTears.Count} Spatial Tears");
        }
        /// <summary>
        /// The flag is set first so tears spawned later also come in revealed. Existing tears are
        /// then revealed over several frames.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void RevealSpatialTearsRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            spatialTearsRevealed = true;
            CoroutineTools.Restart(this, ref roarSpatialTearRevealCoroutine, RevealSpatialTears());
        }
        /// <summary>
        /// Waits one frame, then reveals one tear per frame, working from the count taken at the
        /// start. The bounds check covers the list being cleared in the meantime, and destroyed
        /// tears compare equal to null and are skipped.
        /// </summary>
        IEnumerator RevealSpatialTears()
        {
            int spatialTearCount = spatialTears.Count;
            yield return null;
            for (int i = 0; i < spatialTearCount; i++)
            {
                SpatialTear? spatialTear = i < spatialTears.Count ? spatialTears[i] : null;
                if (spatialTear != null)
                {
                    spatialTear.RevealClosed();
                }
                yield return null;
            }
            Log.Debug($"Revealed {spatialTearCount} closed Spatial Tears");
        }
        /// <summary>
        /// Runs once per set of tears; spatialTearsOpening blocks repeats until ClearSpatialTears.
        /// Every peer seeds Random with the map seed plus a fixed offset, so peers holding the same
        /// tears in the same order draw the same RandomRange value between 1 and 4 for each tear.
        /// All tears open from the shared network start time.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        internal void OpenSpatialTearsRpc(double startNetworkTime)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (spatialTearsOpening)
            {
                return;
            }

            spatialTearsOpening = true;
            var random = new Random(StartOfRound.Instance.randomMapSeed + 6969);
            for (int i = 0; i < spatialTears.Count; i++)
            {
                if (spatialTears[i] != null)
                {
                    spatialTears[i].Open(Utility.RandomRange(random, 1f, 4f), startNetworkTime);
                }
            }
            Log.Debug($"Opening {spatialTears.Count} Spatial Tears");
        }
        /// <summary>
        /// Marks the tears as opening without checking the flag, so a later OpenSpatialTearsRpc is
        /// ignored. Each tear gets the shared start time for its gear.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        internal void ActivateSpatialTearGearsRpc(double startNetworkTime)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            spatialTearsOpening = true;
            for (int i = 0; i < spatialTears.Count; i++)
            {
                if (spatialTears[i] != null)
                {
                    spatialTears[i].ActivateGear(startNetworkTime);
                }
            }
            Log.Debug($"Activated {spatialTears.Count} Spatial Tear gears");
        }
        /// <summary>
        /// Destroys tears from the back and resets both flags, so a later spawn, reveal and open
        /// sequence starts fresh.
        /// </summary>
        internal void ClearSpatialTears()
        {
            for (int i = spatialTears.Count - 1; i >= 0; i--)
            {
                if (spatialTears[i] != null)
                {
                    Destroy(spatialTears[i].gameObject);
                }
            }
            spatialTears.Clear();
            spatialTearsRevealed = false;
            spatialTearsOpening = false;
        }
        /// <summary>
        /// The server chooses and publishes hazards. A client only builds rust objects from the
        /// list it has received, since gear piles reach it as networked objects.
        /// </summary>
        internal void StartWeatherHazards()
        {
            if (!IsServer)
            {
                ReconcileRustObjects();
                return;
            }

            SpawnRustCluster();
            SpawnGearPiles();
        }
        /// <summary>
        /// Every peer destroys its local rust objects. The server also despawns gear piles and
        /// empties the list. Clearing the list fires RustSpawnsChanged, which only rebuilds while
        /// TemporalStorm.active is true.
        /// </summary>
        internal void StopWeatherHazards()
        {
            ClearRustObjects();

            if (!IsServer)
            {
                return;
            }

            ClearGearPiles();
            rustSpawns.Clear();
        }
        /// <summary>
        /// Server only. It tries random navmesh points near random inside AI nodes until the
        /// library's count is placed or count × 64 attempts are used; 3 piles allow 192 attempts.
        /// Seeding with the map seed plus a fixed offset repeats the same draws for the same seed.
        /// It is skipped when dungeon type is 4 and AllowGearsPileInMineshaft is false, or when
        /// there are no inside nodes.
        /// </summary>
        void SpawnGearPiles()
        {
            TemporalStormHazardLibrary hazardLibrary = TemporalStorm.HazardLibrary;
            if (hazardLibrary.GearsPilePrefab == null || hazardLibrary.GearsPileSpawnCount <= 0)
            {
                Log.Warn("Gears Pile prefab is missing from the hazard library");
                return;
            }
            if ((RoundManager.Instance.currentDungeonType == 4 && !hazardLibrary.AllowGearsPileInMineshaft) || RoundManager.Instance.insideAINodes.Length == 0)
            {
                return;
            }

            var random = new Random(StartOfRound.Instance.randomMapSeed + 69696969);
            int maximumAttempts = hazardLibrary.GearsPileSpawnCount * RustPlacementAttemptsPerObject;
            int spawnedCount = 0;
            for (int attempt = 0; attempt < maximumAttempts && spawnedCount < hazardLibrary.GearsPileSpawnCount; attempt++)
            {
                GameObject insideNode = RoundManager.Instance.insideAINodes[random.Next(0, RoundManager.Instance.insideAINodes.Length)];
                Vector3 spawnPosition = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(
                    insideNode.transform.position,
                    InsideRustNodeSearchRadius,
                    randomSeed: random,
                    layerMask: -8193
                );
                // GotNavMeshPositionResult reports whether the last search found navmesh. A failed
                // try only uses up an attempt.
                if (!RoundManager.Instance.GotNavMeshPositionResult)
                {
                    continue;
                }

                GameObject instance = Instantiate(hazardLibrary.GearsPilePrefab, spawnPosition, Quaternion.Euler(0f, random.Next(0, 360), 0f), RoundManager.Instance.mapPropsContainer.transform);
                // A prefab without a NetworkObject ends the whole method, since every further
                // instance of the same prefab would fail the same way.
                if (!instance.TryGetComponent(out NetworkObject networkObject))
                {
                    Destroy(instance);
                    Log.Error("Gears Pile prefab is missing its NetworkObject");
                    return;
                }

                // destroyWithScene true ties the piles to the level scene, unlike the manager
                // itself.
                networkObject.Spawn(destroyWithScene: true);
                spawnedGearPiles.Add(networkObject);
                spawnedCount++;
            }
            Log.Debug($"Spawned {spawnedCount} Gears Piles");
        }
        void ClearGearPiles()
        {
            for (int i = spawnedGearPiles.Count - 1; i >= 0; i--)
            {
                NetworkObject networkObject = spawnedGearPiles[i];
                if (networkObject != null && networkObject.IsSpawned)
                {
                    networkObject.Despawn(destroy: true);
                }
            }
            spawnedGearPiles.Clear();
        }
        /// <summary>
        /// Server only. It seeds Random with the map seed and draws a target between 40 and 70;
        /// Next excludes its upper bound, hence maximum + 1. It then keeps picking a random hazard
        /// type and a position until the target is met or target × 64 attempts pass; 50 objects
        /// allow 3200 attempts. Each success is appended to rustSpawns, which every peer turns into
        /// objects.
        /// </summary>
        void SpawnRustCluster()
        {
            TemporalStormHazardLibrary hazardLibrary = TemporalStorm.HazardLibrary;
            if (hazardLibrary.RustHazards.Length == 0)
            {
                return;
            }
            if (RoundManager.Instance.outsideAINodes.Length == 0)
            {
                Log.Warn("Rust object cluster found no outside AI nodes");
                return;
            }

            var random = new Random(StartOfRound.Instance.randomMapSeed);
            // These Max calls keep the range valid even if the constants are edited to be negative
            // or reversed.
            int minimum = Mathf.Max(0, MinimumRustSpawnCount);
            int maximum = Mathf.Max(minimum, MaximumRustSpawnCount);
            int targetCount = random.Next(minimum, maximum + 1);
            int spawnedCount = 0;
            int maximumAttempts = targetCount * RustPlacementAttemptsPerObject;

            for (int attempt = 0; attempt < maximumAttempts && spawnedCount < targetCount; attempt++)
            {
                int hazardIndex = random.Next(0, hazardLibrary.RustHazards.Length);
                RustHazardSettings hazard = hazardLibrary.RustHazards[hazardIndex];
                if (hazard.Prefab == null
                    || !ChooseRustSpawnPosition(random, hazard, out Vector3 spawnPosition, out Vector3 surfaceNormal, out float yRotation))
                {
                    continue;
                }

                // SpawnId is the running count of successes, so ids run 0 to n-1 and are unique
                // within one cluster. ReconcileRustObjects matches local objects by this id.
                RustHazardSpawn spawn = new()
                {
                    SpawnId = spawnedCount,
                    HazardIndex = hazardIndex,
                    Position = spawnPosition,
                    TerrainNormal = surfaceNormal,
                    Yaw = yRotation
                };

                // Recorded right away so later placements keep the 2-unit spacing from this one.
                clusterSpawnPositions.Add(spawnPosition);
                rustSpawns.Add(spawn);
                spawnedCount++;
            }

            Log.Debug($"Rust object cluster spawned {spawnedCount} objects");
        }
        /// <summary>
        /// Makes up to 64 tries. Each picks a random outside AI node, takes a predictable navmesh
        /// point within 48 units of it raised by 2 units, and hands it to
        /// HazardHelpers.FindOutsideSpawnPosition along with the object width, floor tags,
        /// entrances, ship path points, denial points and landing node. A result within 2 units of
        /// an earlier cluster position is rejected. On failure it returns false with zero position,
        /// up normal and zero yaw.
        /// </summary>
        bool ChooseRustSpawnPosition(Random random, RustHazardSettings rustHazard, out Vector3 spawnPosition, out Vector3 surfaceNormal, out float yRotation)
        {
            // These scene lookups are made once per call and shared by all 64 tries.
            EntranceTeleport[] entrances = FindObjectsByType<EntranceTeleport>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            Transform[] shipSpawnPathPoints = RoundManager.Instance.shipSpawnPathPoints;
            GameObject[] spawnDenialPoints = GameObject.FindGameObjectsWithTag("SpawnDenialPoint");
            GameObject shipLandingNode = GameObject.FindGameObjectWithTag("ItemShipLandingNode");

            for (int attempt = 0; attempt < RustPlacementAttemptsPerObject; attempt++)
            {
                GameObject outsideNode = RoundManager.Instance.outsideAINodes[random.Next(0, RoundManager.Instance.outsideAINodes.Length)];
                Vector3 predictableSpawnPosition = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(
                    outsideNode.transform.position,
                    OutsideRustNodeSearchRadius,
                    randomSeed: random
                ) + Vector3.up * 2f;

                if (RoundManager.Instance.GotNavMeshPositionResult
                    && HazardHelpers.FindOutsideSpawnPosition(
                        predictableSpawnPosition,
                        rustHazard.ObjectWidth,
                        rustHazard.SpawnableFloorTags,
                        placementRaycastHits,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        entrances,
                        shipSpawnPathPoints,
                        spawnDenialPoints,
                        shipLandingNode,
                        out spawnPosition,
                        out surfaceNormal,
                        out _))
                {
                    bool overlapsAnotherObject = false;
                    for (int previous = 0; previous < clusterSpawnPositions.Count; previous++)
                    {
                        if ((clusterSpawnPositions[previous] - spawnPosition).sqrMagnitude < (MinimumRustDistanceBetweenObjects * MinimumRustDistanceBetweenObjects))
                        {
                            overlapsAnotherObject = true;
                            break;
                        }
                    }

                    if (!overlapsAnotherObject)
                    {
                        // A wall-facing yaw comes from the round manager's search from 0.2 units
                        // above the spot; otherwise the yaw is random from 0 to 360.
                        yRotation = rustHazard.SpawnFacingAwayFromWall
                            ? RoundManager.Instance.YRotationThatFacesTheFarthestFromPosition(spawnPosition + Vector3.up * 0.2f, 25f, 6)
                            : Utility.RandomRange(random, 0f, 360f);
                        return true;
                    }
                }
            }

            spawnPosition = Vector3.zero;
            surfaceNormal = Vector3.up;
            yRotation = 0f;
            return false;
        }
        /// <summary>
        /// Any list change, clears included, triggers a full reconcile, but only while the storm is
        /// active.
        /// </summary>
        void RustSpawnsChanged(NetworkListEvent<RustHazardSpawn> changeEvent)
        {
            if (TemporalStorm.active)
            {
                ReconcileRustObjects();
            }
        }
        /// <summary>
        /// Brings local rust objects in line with rustSpawns. Local objects whose id has no
        /// matching entry are destroyed and forgotten first; then each entry without a local object
        /// is instantiated. Entries with an out-of-range hazard index or a missing prefab are
        /// skipped. Because objects are keyed by id, repeated calls never create duplicates.
        /// </summary>
        void ReconcileRustObjects()
        {
            TemporalStormHazardLibrary hazardLibrary = TemporalStorm.HazardLibrary;
            if (!TemporalStorm.active || RoundManager.Instance == null)
            {
                return;
            }

            removedSpawnIds.Clear();
            foreach (int spawnId in spawnedRustObjects.Keys)
            {
                bool stillExists = false;
                for (int i = 0; i < rustSpawns.Count; i++)
                {
                    if (rustSpawns[i].SpawnId == spawnId)
                    {
                        stillExists = true;
                        break;
                    }
                }
                if (!stillExists)
                {
                    removedSpawnIds.Add(spawnId);
                }
            }

            for (int i = 0; i < removedSpawnIds.Count; i++)
            {
                int spawnId = removedSpawnIds[i];
                if (spawnedRustObjects[spawnId] != null)
                {
                    Destroy(spawnedRustObjects[spawnId]);
                }
                spawnedRustObjects.Remove(spawnId);
            }

            for (int i = 0; i < rustSpawns.Count; i++)
            {
                RustHazardSpawn spawn = rustSpawns[i];
                if (spawnedRustObjects.ContainsKey(spawn.SpawnId) || spawn.HazardIndex < 0 || spawn.HazardIndex >= hazardLibrary.RustHazards.Length)
                {
                    continue;
                }

                RustHazardSettings hazard = hazardLibrary.RustHazards[spawn.HazardIndex];
                if (hazard.Prefab == null)
                {
                    continue;
                }

                Transform mapPropsContainer = RoundManager.Instance.mapPropsContainer.transform;
                GameObject instance = Instantiate(hazard.Prefab, spawn.Position, Quaternion.identity, mapPropsContainer);
                // Orientation order matters: up is aligned to the terrain normal first, then the
                // world yaw is replaced with the synced value, then the prefab's rotation offset
                // is added in local angles.
                if (hazard.AlignWithTerrain)
                {
                    instance.transform.up = spawn.TerrainNormal;
                }
                Vector3 eulerAngles = instance.transform.eulerAngles;
                eulerAngles.y = spawn.Yaw;
                instance.transform.eulerAngles = eulerAngles;
                instance.transform.localEulerAngles += hazard.RotationOffset;
                spawnedRustObjects.Add(spawn.SpawnId, instance);
            }
        }
        /// <summary>
        /// Removes only the local copies and leaves rustSpawns untouched, so a later reconcile
        /// while the storm is active recreates them. It also clears the spacing list used by the
        /// next cluster.
        /// </summary>
        void ClearRustObjects()
        {
            foreach (GameObject instance in spawnedRustObjects.Values)
            {
                if (instance != null)
                {
                    Destroy(instance);
                }
            }
            spawnedRustObjects.Clear();
            clusterSpawnPositions.Clear();
        }

        /// <summary>
        /// Client-feed receivers get the smoothed client level; any other feed gets the raw server
        /// level. With a live manager the receiver is pushed the current level at once; otherwise
        /// it waits in a static set until Awake adopts it. Registering the same receiver again has
        /// no effect, since the collections are sets.
        /// </summary>
        public static void Register(ITemporalInstability receiver, TemporalInstabilityFeed feed)
        {
            if (Instance == null)
            {
                if (feed == TemporalInstabilityFeed.Client)
                {
                    waitingClientReceivers.Add(receiver);
                }
                else
                {
                    waitingServerReceivers.Add(receiver);
                }

                return;
            }

            if (feed == TemporalInstabilityFeed.Client)
            {
                Instance.clientReceivers.Add(receiver);
                receiver.SetTemporalInstabilityLevel(Instance.clientInstabilityLevel);
                return;
            }

            Instance.serverReceivers.Add(receiver);
            receiver.SetTemporalInstabilityLevel(Instance.serverTemporalInstabilityLevel);
        }
        /// <summary>
        /// Removes the receiver from every set, waiting or live, so it gets no further levels
        /// whichever feed it used.
        /// </summary>
        public static void Unregister(ITemporalInstability receiver)
        {
            waitingServerReceivers.Remove(receiver);
            waitingClientReceivers.Remove(receiver);

            if (Instance == null)
            {
                return;
            }

            Instance.serverReceivers.Remove(receiver);
            Instance.clientReceivers.Remove(receiver);
        }
        /// <summary>
        /// Requires a manager. It goes through SetTemporalInstabilityLevel, so on a spawned client
        /// it has no effect.
        /// </summary>
        public static void SetServerInstabilityLevel(float temporalInstabilityLevel)
        {
            Instance!.SetTemporalInstabilityLevel(temporalInstabilityLevel);
        }
        /// <summary>
        /// Ignored with no manager, for zero or negative amounts, and on spawned clients. Before
        /// spawning, the lowered level is applied locally.
        /// </summary>
        public static void ReduceServerInstability(float amount)
        {
            if (Instance != null)
            {
                if (amount <= 0f || (Instance.IsSpawned && !Instance.IsServer))
                {
                    return;
                }

                Instance.SetTemporalInstabilityLevel(Instance.serverTemporalInstabilityLevel - amount);
            }
        }
        /// <summary>
        /// Requires a manager. Zero or negative amounts are ignored by AddServerInstability.
        /// </summary>
        public static void IncreaseServerInstability(float amount)
        {
            Instance!.AddServerInstability(amount);
        }
        /// <summary>
        /// Requires a manager. An addition that clamps to 0 or below removes the source instead of
        /// being stored.
        /// </summary>
        public static void SetClientInstabilityAddition(object source, float temporalInstabilityAddition)
        {
            Instance!.AddClientInstability(source, temporalInstabilityAddition);
        }
        public static void ClearClientInstabilityAddition(object source)
        {
            Instance!.ClearClientInstability(source);
        }
        /// <summary>
        /// Starting a round on the server adds the days-passed bonus to the current level: amount ×
        /// min(daysSpent, days) ÷ days. With amount 20 and 10 days, day 4 adds 8 and day 15 adds
        /// the full 20. SetStormActive must run first, because it loads those two values from
        /// config. Ending a round clears local additions, zeroes the server level and snaps the
        /// client level.
        /// </summary>
        public static void SetTemporalStormRoundActive(bool active)
        {
            if (Instance != null)
            {
                Instance.SetStormActive(active);

                if (active)
                {
                    if (Instance.IsServer)
                    {
                        Instance.SetTemporalInstabilityLevel(Instance.serverTemporalInstabilityLevel + Instance.daysPassedInstabilityAmount * Mathf.Min(StartOfRound.Instance.gameStats.daysSpent, Instance.daysPassedInstabilityDays) / Instance.daysPassedInstabilityDays);
                    }
                }
                else
                {
                    Instance.clientInstabilityAdditions.Clear();
                    if (Instance.IsServer)
                    {
                        Instance.SetTemporalInstabilityLevel(0f);
                    }
                    Instance.SnapClientInstability();
                }
            }
        }
        /// <summary>
        /// Server only. It adds the configured amount when the feature is enabled and the amount is
        /// positive.
        /// </summary>
        public static void AddApparatusInstability()
        {
            if (Instance == null || !Instance.IsServer || !Instance.apparatusInstabilityEnabled || Instance.apparatusInstabilityAmount <= 0f)
            {
                return;
            }

            Instance.AddServerInstability(Instance.apparatusInstabilityAmount);
            Log.Debug($"Apparatus removal raised temporal instability by {Instance.apparatusInstabilityAmount}");
        }
        /// <summary>
        /// Returns false with 0 when no manager exists, so callers can tell a missing manager from
        /// a real level of 0.
        /// </summary>
        public static bool GetClientInstabilityLevel(out float temporalInstabilityLevel)
        {
            if (Instance == null)
            {
                temporalInstabilityLevel = 0f;
                return false;
            }

            temporalInstabilityLevel = Instance.clientInstabilityLevel;
            return true;
        }
        public static bool GetServerInstabilityLevel(out float temporalInstabilityLevel)
        {
            if (Instance == null)
            {
                temporalInstabilityLevel = 0f;
                return false;
            }

            temporalInstabilityLevel = Instance.serverTemporalInstabilityLevel;
            return true;
        }
        /// <summary>
        /// Requires a manager. It returns false and sends nothing unless the manager is spawned and
        /// running as server.
        /// </summary>
        public static bool SendTemporalAmbience(int category, int clipIndex, float volume)
        {
            if (!Instance!.IsSpawned || !Instance.IsServer)
            {
                return false;
            }

            Instance.PlayTemporalAmbienceRpc(category, clipIndex, volume);
            return true;
        }
        /// <summary>
        /// The server runs the roar directly; a client asks the server, which then applies the same
        /// readiness and level gates.
        /// </summary>
        internal static void TriggerThunderlordRoarEffects()
        {
            if (Instance == null || !Instance.IsSpawned)
            {
                return;
            }

            if (Instance.IsServer)
            {
                Instance.RunThunderlordRoarEffects();
            }
            else
            {
                Instance.TriggerThunderlordRoarEffectsRpc();
            }
        }
        /// <summary>
        /// Requires a manager. It performs the same level reset as OnDisable without removing tears
        /// or resetting chat effects.
        /// </summary>
        internal static void ResetTemporalInstabilityLevels()
        {
            Instance!.SetStormActive(false);
            Instance.SetTemporalInstabilityLevel(0f);
            Instance.clientInstabilityAdditions.Clear();
            Instance.SnapClientInstability();
            Log.Debug("Reset temporal instability levels");
        }

        /// <summary>
        /// The single write path for the server level; the value is clamped first. Unspawned, it is
        /// applied locally with an instant client snap. On a spawned client it is ignored. On the
        /// server, a value under 100 re-arms the roar before the network variable is written.
        /// </summary>
        internal void SetTemporalInstabilityLevel(float value)
        {
            float temporalInstabilityLevel = Utility.ClampInstability(value);
            if (!IsSpawned)
            {
                SetLocalServerInstability(temporalInstabilityLevel, true);
                return;
            }
            if (!IsServer)
            {
                return;
            }
            if (temporalInstabilityLevel < 100f)
            {
                roarGameplayEffectsReady = true;
            }

            float previousValue = serverInstabilityValue.Value;
            serverInstabilityValue.Value = temporalInstabilityLevel;
            // Writing an equal value does not raise OnValueChanged, so the local copy and
            // receivers are refreshed directly and every call still delivers the level.
            if (previousValue == temporalInstabilityLevel)
            {
                SetLocalServerInstability(temporalInstabilityLevel, false);
            }
        }
        /// <summary>
        /// Updates the cached server level and pushes it to server receivers. It then moves the
        /// client level either at once or through the 100-per-second transition.
        /// </summary>
        void SetLocalServerInstability(float value, bool instantClient)
        {
            serverTemporalInstabilityLevel = Utility.ClampInstability(value);
            foreach (ITemporalInstability receiver in serverReceivers)
            {
                receiver.SetTemporalInstabilityLevel(serverTemporalInstabilityLevel);
            }

            if (instantClient)
            {
                SnapClientInstability();
            }
            else
            {
                StartClientInstabilityTransition();
            }
        }
        /// <summary>
        /// Additions from one source replace each other rather than stacking, while different
        /// sources add up. For example, 20 then 30 from one source leaves 30.
        /// </summary>
        void AddClientInstability(object source, float temporalInstabilityAddition)
        {
            float addition = Utility.ClampInstability(temporalInstabilityAddition);
            if (addition <= 0f)
            {
                ClearClientInstability(source);
                return;
            }

            clientInstabilityAdditions[source] = addition;
            StartClientInstabilityTransition();
        }
        void ClearClientInstability(object source)
        {
            clientInstabilityAdditions.Remove(source);
            StartClientInstabilityTransition();
        }
        /// <summary>
        /// On any peer, stopping the storm halts roar effect coroutines and powered-light flicker;
        /// lost signal is not stopped here. The rest is server only. Starting reloads moon-time and
        /// days-passed config and restarts the moon-time and player coroutines only when their
        /// settings can add anything. Stopping re-arms the roar and stops both coroutines.
        /// </summary>
        void SetStormActive(bool active)
        {
            if (!active)
            {
                CoroutineTools.Stop(this, ref roarServerEffectsCoroutine);
                CoroutineTools.Stop(this, ref roarClientEffectsCoroutine);
                CoroutineTools.Stop(this, ref roarSpatialTearRevealCoroutine);
                CoroutineTools.Stop(this, ref roarLightsFlickerCoroutine);
                ThunderlordRoarHelpers.StopFlickerPoweredLights();
            }

            if (!IsServer)
            {
                return;
            }

            if (active)
            {
                moonTimeInstabilityEnabled = ConfigManager.MoonTimeInstabilityEnabled.Value;
                moonTimeInstabilityAmount = ConfigManager.MoonTimeInstabilityAmount.Value;
                daysPassedInstabilityAmount = ConfigManager.DaysPassedInstabilityAmount.Value;
                daysPassedInstabilityDays = ConfigManager.DaysPassedInstabilityDays.Value;
                CoroutineTools.Stop(this, ref moonTimeInstabilityCoroutine);
                if (moonTimeInstabilityEnabled)
                {
                    // Reset so the new round's moon-time total starts from zero.
                    appliedMoonTimeInstability = 0f;
                    CoroutineTools.Start(this, ref moonTimeInstabilityCoroutine, RunMoonTimeInstability());
                }
                CoroutineTools.Stop(this, ref playerInstabilityCoroutine);
                // The player coroutine runs only when at least one enabled source has a positive
                // rate.
                bool facilityInstabilityEnabled = playerFacilityInstabilityEnabled && (facilityInstabilityBasePerSecond > 0f || facilityInstabilityPerPlayerPerSecond > 0f);
                bool insanityInstabilityEnabled = playerInsanityInstabilityEnabled && playerInsanityInstabilityPerSecond > 0f;
                if (facilityInstabilityEnabled || insanityInstabilityEnabled)
                {
                    CoroutineTools.Start(this, ref playerInstabilityCoroutine, RunPlayerInstability());
                }
            }
            else
            {
                roarGameplayEffectsReady = true;
                CoroutineTools.Stop(this, ref moonTimeInstabilityCoroutine);
                CoroutineTools.Stop(this, ref playerInstabilityCoroutine);
            }
        }
        /// <summary>
        /// Server-only gate: the roar needs a level of at least 100 and an armed flag, and it
        /// disarms the flag, so it happens once per climb to 100. Flags are re-read from config and
        /// immediate server effects run. The client RPCs then carry the server's clock, so every
        /// peer starts its effects from the same time.
        /// </summary>
        void RunThunderlordRoarEffects()
        {
            if (!IsServer || !roarGameplayEffectsReady || serverTemporalInstabilityLevel < 100f)
            {
                return;
            }

            roarGameplayEffectsReady = false;
            ThunderlordRoarEffects roarEffects = ReadThunderlordRoarEffects();
            thunderlordRoarEffectsValue.Value = (int)roarEffects;

            // Reports whether the apparatus effect was applied and returns the apparatus
            // reference. The server coroutine uses the first; the client RPC receives the second.
            bool appliedApparatusEffect = ThunderlordRoarHelpers.RunImmediateServerEffects(roarEffects, out NetworkObjectReference apparatusReference);
            CoroutineTools.Restart(this, ref roarServerEffectsCoroutine, ThunderlordRoarHelpers.RunServerEffects(roarEffects, appliedApparatusEffect));

            // The FacilityMeltdownCompat meltdown starts only when Plugin.hasFacilityMeltdown and
            // its config toggle are both true.
            if (Plugin.hasFacilityMeltdown && ConfigManager.ThunderlordRoarFacilityMeltdownEnabled.Value)
            {
                TemporalStormWeather.Compat.FacilityMeltdownCompat.StartMeltdown();
            }

            TimeOfDay timeOfDay = TimeOfDay.Instance;
            // The time rush samples the clock over the last two in-game hours, expressed as a
            // fraction of the day. Example: 18 hours gives 2 / 18, about 0.111.
            float timeRushAmount = 2f / timeOfDay.numberOfHours;
            // Shared start time sent to clients with the current day values. The minimum time
            // passed is now minus the time rush window.
            double networkStartTime = NetworkManager.Singleton.ServerTime.Time;
            RevealSpatialTearsRpc();
            RunThunderlordRoarClientEffectsRpc((int)roarEffects, timeOfDay.globalTime, timeOfDay.normalizedTimeOfDay, timeOfDay.normalizedTimeOfDay - timeRushAmount, timeOfDay.globalTimeSpeedMultiplier, networkStartTime, apparatusReference);
        }
        /// <summary>
        /// Builds the flag set from separate config toggles; with all toggles off it returns None.
        /// </summary>
        static ThunderlordRoarEffects ReadThunderlordRoarEffects()
        {
            ThunderlordRoarEffects effects = ThunderlordRoarEffects.None;
            if (ConfigManager.ThunderlordRoarTimeBreakEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.TimeBreak;
            }
            if (ConfigManager.ThunderlordRoarLandminesEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.Landmines;
            }
            if (ConfigManager.ThunderlordRoarTurretsEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.Turrets;
            }
            if (ConfigManager.ThunderlordRoarSteamValvesEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.SteamValves;
            }
            if (ConfigManager.ThunderlordRoarLightFlickerEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.LightFlicker;
            }
            if (ConfigManager.ThunderlordRoarLightningEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.Lightning;
            }
            if (ConfigManager.ThunderlordRoarShockwaveEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.Shockwave;
            }
            if (ConfigManager.ThunderlordRoarApparatusEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.Apparatus;
            }
            if (ConfigManager.ThunderlordRoarEnemyStunEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.EnemyStun;
            }
            if (ConfigManager.ThunderlordRoarLostSignalEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.LostSignal;
            }
            if (ConfigManager.ThunderlordRoarShipLightsEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.ShipLights;
            }
            if (ConfigManager.ThunderlordRoarItemEffectsEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.ItemEffects;
            }
            if (ConfigManager.ThunderlordRoarManeaterTransformationEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.ManeaterTransformation;
            }
            if (ConfigManager.ThunderlordRoarEarthLeviathanEmergenceEnabled.Value)
            {
                effects |= ThunderlordRoarEffects.EarthLeviathanEmergence;
            }

            return effects;
        }

        /// <summary>
        /// Server coroutine that ticks once a second and waits while time has not started or the
        /// ship has not landed. Each tick adds only the gap between target and applied amounts. For
        /// amount 30 at time 0.375: progress is (0.375 − 0.1) ÷ 0.55 = 0.5, so the target is 15,
        /// and with 10 applied it adds 5. The clamp keeps each addition between 0 and what remains;
        /// the loop ends once progress reaches 1.
        /// </summary>
        IEnumerator RunMoonTimeInstability()
        {
            var wait = new WaitForSeconds(1f);
            while (IsServer)
            {
                TimeOfDay timeOfDay = TimeOfDay.Instance;
                if (!timeOfDay.timeHasStarted || !StartOfRound.Instance.shipHasLanded)
                {
                    yield return wait;
                    continue;
                }

                float sequenceProgress = Mathf.InverseLerp(moonTimeInstabilityStartNormalisedTime, moonTimeInstabilityEndNormalisedTime, timeOfDay.normalizedTimeOfDay);
                float targetInstability = moonTimeInstabilityAmount * sequenceProgress;
                float availableInstability = Mathf.Max(0f, moonTimeInstabilityAmount - appliedMoonTimeInstability);
                float instabilityToAdd = Mathf.Clamp(targetInstability - appliedMoonTimeInstability, 0f, availableInstability);
                if (instabilityToAdd > 0f)
                {
                    appliedMoonTimeInstability += instabilityToAdd;
                    AddServerInstability(instabilityToAdd);
                }

                if (sequenceProgress >= 1f)
                {
                    break;
                }

                yield return wait;
            }
            moonTimeInstabilityCoroutine = null;
        }
        /// <summary>
        /// Server coroutine. Each tick adds the current rate times the real elapsed Time.time, so a
        /// tick that took 1.2 seconds adds 1.2 seconds' worth. It runs until the storm stops it or
        /// this peer stops being server.
        /// </summary>
        IEnumerator RunPlayerInstability()
        {
            var wait = new WaitForSeconds(1f);
            float previousTime = Time.time;
            while (IsServer)
            {
                yield return wait;
                float time = Time.time;
                float delta = Mathf.Max(0f, time - previousTime);
                previousTime = time;
                float instabilityPerSecond = PlayerInstabilityPerSecond();
                if (instabilityPerSecond > 0f)
                {
                    AddServerInstability(instabilityPerSecond * delta);
                }
            }
            playerInstabilityCoroutine = null;
        }
        /// <summary>
        /// Counts only controlled, living players. The facility base applies once when at least one
        /// counted player is inside; each such player adds the per-player rate, and each player
        /// above the insanity threshold adds the insanity rate. For base 0.5, per-player 0.25, 2
        /// inside and 1 insane at 0.2, the result is 0.5 + 0.5 + 0.2 = 1.2 per second.
        /// </summary>
        float PlayerInstabilityPerSecond()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            int facilityPlayerCount = 0;
            int insanePlayerCount = 0;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                if (playerFacilityInstabilityEnabled && player.isInsideFactory)
                {
                    facilityPlayerCount++;
                }
                if (playerInsanityInstabilityEnabled && player.insanityLevel > playerInsanityThreshold)
                {
                    insanePlayerCount++;
                }
            }

            float instabilityPerSecond = 0f;
            if (playerFacilityInstabilityEnabled && facilityPlayerCount > 0)
            {
                instabilityPerSecond = facilityInstabilityBasePerSecond + (facilityInstabilityPerPlayerPerSecond * facilityPlayerCount);
            }
            if (playerInsanityInstabilityEnabled)
            {
                instabilityPerSecond += insanePlayerCount * playerInsanityInstabilityPerSecond;
            }

            return instabilityPerSecond;
        }
        /// <summary>
        /// Ignores zero or negative amounts. It raises from the cached level, so additions from
        /// different sources add up.
        /// </summary>
        void AddServerInstability(float amount)
        {
            if (amount <= 0f)
            {
                return;
            }

            SetTemporalInstabilityLevel(serverTemporalInstabilityLevel + amount);
        }
        /// <summary>
        /// Recomputes the target. When the level is already there, it stops any transition and
        /// pushes the value; otherwise it starts the stepping coroutine.
        /// </summary>
        void StartClientInstabilityTransition()
        {
            desiredClientInstabilityLevel = DesiredClientInstability();
            if (Mathf.Approximately(clientInstabilityLevel, desiredClientInstabilityLevel))
            {
                CoroutineTools.Stop(this, ref clientTransitionCoroutine);
                SetClientInstability(desiredClientInstabilityLevel);
            }
            else
            {
                CoroutineTools.Start(this, ref clientTransitionCoroutine, TransitionClientInstability());
            }
        }
        /// <summary>
        /// Jumps straight to the target with no transition. It is used on spawn, resets and round
        /// end.
        /// </summary>
        void SnapClientInstability()
        {
            desiredClientInstabilityLevel = DesiredClientInstability();
            CoroutineTools.Stop(this, ref clientTransitionCoroutine);
            SetClientInstability(desiredClientInstabilityLevel);
        }
        /// <summary>
        /// Steps 100 units per second, so a move from 40 to 70 takes about 0.3 seconds. It then
        /// sets the exact target so no float remainder is left.
        /// </summary>
        IEnumerator TransitionClientInstability()
        {
            while (!Mathf.Approximately(clientInstabilityLevel, desiredClientInstabilityLevel))
            {
                SetClientInstability(Mathf.MoveTowards(clientInstabilityLevel, desiredClientInstabilityLevel, 100f * Time.deltaTime));
                yield return null;
            }
            SetClientInstability(desiredClientInstabilityLevel);
            clientTransitionCoroutine = null;
        }
        /// <summary>
        /// Server level plus all local additions, clamped between the server level and 100. For
        /// example, server 90 with additions totalling 25 gives 100, and additions can never pull
        /// the result below the server level.
        /// </summary>
        float DesiredClientInstability()
        {
            float addition = 0f;
            foreach (float value in clientInstabilityAdditions.Values)
            {
                addition += value;
            }

            return Mathf.Clamp(serverTemporalInstabilityLevel + addition, serverTemporalInstabilityLevel, 100f);
        }
        /// <summary>
        /// Every value delivered to client receivers is clamped between the server level and 100.
        /// </summary>
        void SetClientInstability(float value)
        {
            clientInstabilityLevel = Mathf.Clamp(value, serverTemporalInstabilityLevel, 100f);
            foreach (ITemporalInstability receiver in clientReceivers)
            {
                receiver.SetTemporalInstabilityLevel(clientInstabilityLevel);
            }
        }
    }
}
