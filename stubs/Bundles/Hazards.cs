// Stand-in for the weather's hazard library in the mod's bundle (TemporalStormHazardLibrary): the temporal rift,
// spatial tear, rust hazard and gear pile prefabs, built from the mod's components with the references they read
// (blank art: empty meshes, plain materials, blank clips).
using System;
using System.Reflection;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.ScriptableObjects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using static Bundles.Weather;

namespace Bundles
{
    public static class Hazards
    {
        static TemporalStormHazardLibrary library;

        public static TemporalStormHazardLibrary Library()
        {
            if (library != null) return library;
            library = ScriptableObject.CreateInstance<TemporalStormHazardLibrary>();
            library.name = "TemporalStormHazards";
            library.TemporalRiftPrefab = TemporalRift();
            library.SpatialTearPrefab = SpatialTear();
            library.GearsPilePrefab = GearsPile();
            library.RustHazards = new[]
            {
                new RustHazardSettings { Prefab = Rust("RustGrowth"), ObjectWidth = 2f },
                new RustHazardSettings { Prefab = Rust("RustSpire"), ObjectWidth = 3f, AlignWithTerrain = true },
            };
            return library;
        }

        static GameObject Mesh(GameObject parent, string name, Vector3 size)
        {
            var go = Child(parent, name);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(name);
            renderer.localBounds = new Bounds(Vector3.zero, size);
            return go;
        }

        // A networked rift: its capsule bounds (the local player's trigger), the visual mesh, particle objects,
        // idle and close audio, a light and a scan node.
        static GameObject TemporalRift()
        {
            var root = GameObject.CreateAsset("TemporalRift");
            root.AddComponent<NetworkObject>();
            var rift = root.AddComponent<TemporalRift>();
            var bounds = Child(root, "Bounds").AddComponent<CapsuleCollider>();
            bounds.gameObject.layer = LayerMask.NameToLayer("Triggers");
            bounds.isTrigger = true;
            bounds.center = new Vector3(0f, 2.5f, 0f);
            bounds.radius = 2f;
            bounds.height = 5f;
            var visual = Child(root, "Visual");
            var particles = new[] { Child(root, "RiftParticles"), Child(root, "RiftSparks") };
            var light = Child(root, "RiftLight").AddComponent<Light>();
            light.intensity = 600f;
            var idle = Source(root, "RiftIdle", Clip("RiftIdle", 8f));
            idle.loop = true;
            var scan = Child(root, "ScanNode").AddComponent<ScanNodeProperties>();
            scan.headerText = "Temporal Rift";
            rift.Set("temporalStormRiftRenderers", new Renderer[] { Mesh(visual, "RiftMesh", new Vector3(3f, 5f, 0.2f)).GetComponent<Renderer>() })
                .Set("temporalStormGalaxyRenderers", new Renderer[] { Mesh(visual, "RiftGalaxy", new Vector3(2.5f, 4.5f, 0.1f)).GetComponent<Renderer>() })
                .Set("particleScaleObjects", particles)
                .Set("boundsCollider", bounds)
                .Set("visual", visual)
                .Set("riftAudioSource", idle)
                .Set("closeAudioSource", Source(root, "RiftClose", null))
                .Set("closeAudioClip", Clip("RiftClose", 1.5f))
                .Set("enemySpawnClip", Clip("RiftEnemySpawn", 1f))
                .Set("riftLight", light);
            return root;
        }

        // A ground tear: the decal projector, the gear that rises from it, its spawn clearance box and the open sound.
        static GameObject SpatialTear()
        {
            var root = GameObject.CreateAsset("SpatialTear");
            var tear = root.AddComponent<SpatialTear>();
            var decal = Child(root, "TearDecal").AddComponent<DecalProjector>();
            decal.material = Material("SpatialTearDecal");
            var gearCenter = Child(root, "GearCenter");
            Mesh(gearCenter, "TearGear", new Vector3(1f, 1f, 0.2f));
            var clearance = Child(root, "SpawnClearance").AddComponent<BoxCollider>();
            clearance.isTrigger = true;
            clearance.enabled = false;
            clearance.size = new Vector3(1f, 1f, 0.3f);
            tear.Set("decalProjector", decal)
                .Set("gearCenterTransform", gearCenter.transform)
                .Set("spawnClearanceCollider", clearance)
                .Set("openAudioSource", Source(root, "SpatialTearOpen", Clip("SpatialTearOpen", 4f)));
            return root;
        }

        // A rust growth: its four mesh groups (the component's own instability steps and damage) and the damage
        // trigger.
        static GameObject Rust(string name)
        {
            var root = GameObject.CreateAsset(name);
            var hazard = root.AddComponent<RustHazard>();
            var groups = (Array)Field(typeof(RustHazard), "meshGroups").GetValue(hazard);
            for (int i = 0; i < groups.Length; i++)
                groups.GetValue(i).Set("Root", Mesh(root, $"Growth{i}", new Vector3(1f + i, 0.5f + i * 0.5f, 1f + i)).transform);
            var damage = root.AddComponent<BoxCollider>();
            damage.isTrigger = true;
            damage.center = new Vector3(0f, 0.75f, 0f);
            damage.size = new Vector3(2f, 1.5f, 2f);
            hazard.Set("damageCollider", damage);
            return root;
        }

        // A networked pile of gears inside: four mesh groups (the component's own instability steps), each with a
        // blocking box and two gear spawn points.
        static GameObject GearsPile()
        {
            var root = GameObject.CreateAsset("GearsPile");
            root.AddComponent<NetworkObject>();
            var pile = root.AddComponent<GearPileHazard>();
            var groups = (Array)Field(typeof(GearPileHazard), "meshGroups").GetValue(pile);
            var pointType = typeof(GearPileHazard).GetNestedType("GearSpawnPoint", BindingFlags.NonPublic);
            for (int i = 0; i < groups.Length; i++)
            {
                var group = Mesh(root, $"Pile{i}", new Vector3(1f + i, 0.4f + i * 0.3f, 1f + i));
                var box = group.AddComponent<BoxCollider>();
                box.size = new Vector3(1f + i, 0.4f + i * 0.3f, 1f + i);
                box.gameObject.layer = LayerMask.NameToLayer("Props");
                var points = Array.CreateInstance(pointType, 2);
                for (int p = 0; p < points.Length; p++)
                {
                    var point = Mesh(group, $"GearSpawn{p}", new Vector3(0.3f, 0.3f, 0.05f));
                    point.transform.localPosition = Quaternion.Euler(0f, p * 180f + i * 45f, 0f) * new Vector3(0f, 0.3f + i * 0.3f, 0.5f + i * 0.4f);
                    points.SetValue(Activator.CreateInstance(pointType, true).Set("SpawnPoint", point.transform), p);
                }
                groups.GetValue(i).Set("Root", group.transform).Set("BoxColliders", new[] { box }).Set("GearSpawnPoints", points);
            }
            return root;
        }

        static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    }
}
