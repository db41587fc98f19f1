/*
 * Places gear items on a tiered pile whose mesh groups appear as temporal instability rises. In
 * Start, a random sequence seeded from the round's map seed rolls an item and a yaw for each spawn
 * point, so the same seed gives the same rolls. After Start registers this pile, every instability
 * update switches groups on or off. On the server it then spawns the rolled items of active groups
 * and sends hide or show RPCs for untouched items whose group changed state. Clients re-place the
 * spawned items and apply the visibility they are sent.
 */
using System;
using Dawn;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.Hazards {
    internal class GearPileHazard : NetworkBehaviour, ITemporalInstability {
        /// <summary>
        /// Share of rolled items that become the madness gear instead of the temporal gear.
        /// </summary>
        [HeaderAttribute("Spawn Roll")]
        [SerializeField]
        [RangeAttribute(0f, 1f)]
        private float madnessGearChance = 0.5f;

        /// <summary>
        /// Tiers ordered by the instability at which they appear; each owns its meshes, colliders
        /// and gear spawn points.
        /// </summary>
        [HeaderAttribute("Groups")]
        [SerializeField]
        private MeshGroup[] meshGroups = {
            new() { StartInstability = 0f, GearSpawnChance = 1 },
            new() { StartInstability = 20f, GearSpawnChance = 1 },
            new() { StartInstability = 55f, GearSpawnChance = 1 },
            new() { StartInstability = 90f, GearSpawnChance = 1 },
        };

        /// <summary>
        /// Last clamped level received from the instability feed.
        /// </summary>
        private float temporalInstabilityLevel;

        /// <summary>
        /// Hides every tier at load. Groups start flagged active, so ShowGroup(false) always runs
        /// here, turning off renderers, colliders and placeholders until the first level arrives.
        /// </summary>
        private void Awake() {
            for (var i = 0; i < meshGroups.Length; i++) {
                meshGroups[i].ShowGroup(false);
            }
        }

        private void Start() {
            // The offset seed is wrapped in unchecked so the addition wraps instead of throwing on
            // overflow. All points draw from this one sequence, so changing group or point order
            // changes every later roll.
            var random = new System.Random(unchecked(StartOfRound.Instance.randomMapSeed + 0x00001B39));

            for (var groupIndex = 0; groupIndex < meshGroups.Length; groupIndex++) {
                MeshGroup group = meshGroups[groupIndex];

                for (var spawnPointIndex = 0; spawnPointIndex < group.GearSpawnPoints.Length; spawnPointIndex++) {
                    group.GearSpawnPoints[spawnPointIndex].RollGearItem(random, group.GearSpawnChance, madnessGearChance);
                }
            }

            // Registration comes after the rolls, so the first level update already sees the
            // rolled keys.
            TemporalInstabilityAPI.Register(this, TemporalInstabilityFeed.Client);
        }

        public override void OnDestroy() {
            TemporalInstabilityAPI.Unregister(this);

            base.OnDestroy();
        }

        /// <summary>
        /// Each call reapplies tier visibility, then spawns and syncs. Example: at 60, the tiers
        /// starting at 0, 20 and 55 are active and the one at 90 is hidden.
        /// </summary>
        public void SetTemporalInstabilityLevel(float value) {
            temporalInstabilityLevel = Utility.ClampInstability(value);

            for (var i = 0; i < meshGroups.Length; i++) {
                meshGroups[i].ShowForInstability(temporalInstabilityLevel);
            }

            SpawnActiveGearItems();
            SyncSpawnedGearItemVisibility();
        }

        /// <summary>
        /// Spawning runs only on the server. Clients keep rolls only for placeholder display.
        /// </summary>
        private void SpawnActiveGearItems() {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) {
                return;
            }

            for (var groupIndex = 0; groupIndex < meshGroups.Length; groupIndex++) {
                MeshGroup group = meshGroups[groupIndex];
                // Inactive tiers are skipped, so a tier's gear first spawns when the level reaches
                // its start value.
                if (!group.Active) {
                    continue;
                }

                for (var spawnPointIndex = 0; spawnPointIndex < group.GearSpawnPoints.Length; spawnPointIndex++) {
                    GearSpawnPoint gearSpawnPoint = group.GearSpawnPoints[spawnPointIndex];
                    // Skips points that rolled no item or already hold a spawned object.
                    if (!gearSpawnPoint.ShouldSpawnGearItem) {
                        continue;
                    }

                    NamespacedKey<DawnItemInfo> gearItemKey = gearSpawnPoint.GearItemKey;
                    if (gearItemKey == null || !LethalContent.Items.TryGetValue(gearItemKey, out DawnItemInfo itemInfo)) {
                        Log.Warn("Gear pile could not find registered gear item");
                        continue;
                    }

                    Transform spawnPoint = gearSpawnPoint.SpawnPoint;
                    Quaternion spawnRotation = gearSpawnPoint.SpawnRotation;
                    if (!PrefabSpawns.Grabbable(itemInfo.Item, spawnPoint.position, spawnRotation, out GrabbableObject grabbableObject, out NetworkObject networkObject)) {
                        continue;
                    }

                    // The item is positioned before Spawn so the server-side transform matches the
                    // spawn point. The RPC then applies the same pose on every client once the
                    // object exists there.
                    GrabbablePlacement.Place(grabbableObject, grabbableObject.transform.parent, spawnPoint.position, spawnRotation);
                    networkObject.Spawn();
                    PlaceSpawnedGearAfterSpawnRpc(networkObject, spawnPoint.position, spawnRotation);
                    // Recording the object marks the point as filled and makes the pile
                    // responsible for its visibility.
                    gearSpawnPoint.StoreSpawnedGearItem(grabbableObject, networkObject);
                }
            }
        }

        /// <summary>
        /// Loops over every tier, active or not, because hiding gear in a tier that just turned off
        /// is also a change.
        /// </summary>
        private void SyncSpawnedGearItemVisibility() {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) {
                return;
            }

            for (var groupIndex = 0; groupIndex < meshGroups.Length; groupIndex++) {
                MeshGroup group = meshGroups[groupIndex];

                for (var spawnPointIndex = 0; spawnPointIndex < group.GearSpawnPoints.Length; spawnPointIndex++) {
                    GearSpawnPoint gearSpawnPoint = group.GearSpawnPoints[spawnPointIndex];
                    // Only points whose item visibility differs from the last state sent produce
                    // an RPC, so a repeated level sends nothing.
                    if (!gearSpawnPoint.GearVisibilityChanged(group.Active, out NetworkObjectReference itemReference, out bool visible)) {
                        continue;
                    }

                    SetSpawnedGearItemVisibleRpc(itemReference, visible);
                }
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void SetSpawnedGearItemVisibleRpc(NetworkObjectReference itemReference, bool visible) {
            // Calls that arrive while networking is not running are dropped.
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }

            if (!itemReference.TryGet(out NetworkObject networkObject)) {
                return;
            }

            // Deactivating the GameObject hides the untouched item without despawning it. The same
            // object is reactivated when its tier returns.
            networkObject.gameObject.SetActive(visible);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void PlaceSpawnedGearAfterSpawnRpc(NetworkObjectReference itemReference, Vector3 spawnPosition, Quaternion spawnRotation) {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }

            // Placement is handed to NetworkRefs.WhenReady with a callback that positions the
            // resolved GrabbableObject at the server's spawn pose.
            NetworkRefs.WhenReady<GrabbableObject>(
                this,
                itemReference,
                grabbableObject => {
                    GrabbablePlacement.Place(grabbableObject, grabbableObject.transform.parent, spawnPosition, spawnRotation);
                },
                8f,
                2
            );
        }

        [Serializable]
        private class GearSpawnPoint {
            public Transform SpawnPoint;

            private NamespacedKey<DawnItemInfo> gearItemKey;
            private float yRotation;
            private GrabbableObject spawnedGrabbableObject;
            private NetworkObject spawnedNetworkObject;
            /// <summary>
            /// True from spawn until the item is first picked up, after which the pile no longer
            /// hides or shows it.
            /// </summary>
            private bool controlledByGearPile;
            /// <summary>
            /// Visibility last sent for the item. It starts true because items spawn only inside
            /// active tiers.
            /// </summary>
            private bool spawnedGearVisible;

            /// <summary>
            /// Under Unity's equality, a destroyed NetworkObject also compares equal to null here.
            /// </summary>
            public bool ShouldSpawnGearItem => gearItemKey != null && spawnedNetworkObject == null;
            public NamespacedKey<DawnItemInfo> GearItemKey => gearItemKey;
            public Quaternion SpawnRotation => Quaternion.Euler(0f, yRotation, 0f);

            public void RollGearItem(System.Random random, float spawnChance, float madnessGearChance) {
                // The first draw gates spawning with NextDouble() <= spawnChance, so a chance of 1
                // always spawns and 0 spawns only on an exact zero. The second draw happens only
                // when the first passes, while the yaw draw always happens. Example: draws of 0.3
                // and then 0.7 with a madness chance of 0.5 give the temporal gear.
                gearItemKey = random.NextDouble() <= spawnChance
                    ? random.NextDouble() < madnessGearChance ? Keys.MadnessGearItem : Keys.TemporalGearItem
                    : null;

                yRotation = Utility.RandomRange(random, 0f, 360f);
            }

            public void StoreSpawnedGearItem(GrabbableObject grabbableObject, NetworkObject networkObject) {
                spawnedGrabbableObject = grabbableObject;
                spawnedNetworkObject = networkObject;
                controlledByGearPile = true;
                spawnedGearVisible = true;
            }

            /// <summary>
            /// Returns true only for an item the pile still controls that has never been held, is
            /// network-spawned, is not held by a player or enemy right now, and whose desired
            /// visibility differs from the last one sent. Example: a tier at 20 drops out when the
            /// level falls to 10, so visible becomes false against a stored true, and a hide is
            /// reported.
            /// </summary>
            public bool GearVisibilityChanged(bool groupActive, out NetworkObjectReference networkObjectReference, out bool visible) {
                networkObjectReference = default;
                visible = groupActive;

                if (spawnedGrabbableObject == null || spawnedNetworkObject == null) {
                    return false;
                }

                if (!controlledByGearPile) {
                    return false;
                }

                // Once held, the item is released for good and counted as visible, so the pile
                // never hides it again.
                if (spawnedGrabbableObject.hasBeenHeld) {
                    controlledByGearPile = false;
                    spawnedGearVisible = true;
                    return false;
                }

                if (!spawnedNetworkObject.IsSpawned) {
                    return false;
                }

                if (spawnedGrabbableObject.isHeld || spawnedGrabbableObject.playerHeldBy != null || spawnedGrabbableObject.isHeldByEnemy) {
                    return false;
                }

                if (spawnedGearVisible == visible) {
                    return false;
                }

                spawnedGearVisible = visible;
                networkObjectReference = spawnedNetworkObject;
                return true;
            }

            /// <summary>
            /// Placeholder renderers under a spawn point show only in an active tier whose point
            /// rolled no item, standing in for the missing gear.
            /// </summary>
            public void ShowPlaceholder(bool groupActive) {
                var visible = groupActive && gearItemKey == null;
                Renderer[] renderers = SpawnPoint.GetComponentsInChildren<Renderer>(true);
                for (var i = 0; i < renderers.Length; i++) {
                    renderers[i].enabled = visible;
                }
            }
        }

        [Serializable]
        private class MeshGroup {
            public Transform Root;
            [RangeAttribute(0f, 100f)]
            public float StartInstability;
            [RangeAttribute(0, 1)]
            public float GearSpawnChance = 1;
            public BoxCollider[] BoxColliders = Array.Empty<BoxCollider>();
            public GearSpawnPoint[] GearSpawnPoints = Array.Empty<GearSpawnPoint>();

            public bool Active => active;

            private bool active = true;

            /// <summary>
            /// Returns early when the state is unchanged, so repeated levels do not touch
            /// renderers, colliders or placeholders.
            /// </summary>
            public void ShowGroup(bool value) {
                if (active == value) {
                    return;
                }

                active = value;
                HazardHelpers.SetRendererVisibility(Root, active);

                for (var i = 0; i < BoxColliders.Length; i++) {
                    BoxColliders[i].enabled = active;
                }

                for (var i = 0; i < GearSpawnPoints.Length; i++) {
                    GearSpawnPoints[i].ShowPlaceholder(active);
                }
            }

            public void ShowForInstability(float temporalInstabilityLevel) {
                // A tier is active once the level reaches its start value, inclusive.
                ShowGroup(temporalInstabilityLevel >= StartInstability);
            }
        }
    }
}
