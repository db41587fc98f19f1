// Stand-in for the mod's item prefabs in its bundle: the Temporal and Madness Gears (TemporalGearItem with its
// break ragdoll), the Edison Lightbulb and the Tuning Cylinder, each with the Item asset, the parts its serialized
// fields read and blank art, registered with the Dawn stand-in as the content library does when the bundle loads.
using Dawn;
using TemporalStormWeather.Items;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using static Bundles.Weather;

namespace Bundles
{
    public static class Items
    {
        public static readonly NamespacedKey<DawnItemInfo> EdisonLightbulbKey = NamespacedKey<DawnItemInfo>.From(Keys.Namespace, "edison_lightbulb");
        public static readonly NamespacedKey<DawnItemInfo> TuningCylinderKey = NamespacedKey<DawnItemInfo>.From(Keys.Namespace, "tuning_cylinder");

        public static Item TemporalGear => Gear(Keys.TemporalGearItem, "Temporal Gear", "TemporalGearAudio").Item;
        public static Item MadnessGear => Gear(Keys.MadnessGearItem, "Madness Gear", "MadnessGearAudio").Item;
        public static Item EdisonLightbulb => LethalContent.Items.TryGetValue(EdisonLightbulbKey, out var info) ? info.Item : null;
        public static Item TuningCylinder => LethalContent.Items.TryGetValue(TuningCylinderKey, out var info) ? info.Item : null;

        public static void Register()
        {
            Gear(Keys.TemporalGearItem, "Temporal Gear", "TemporalGearAudio");
            Gear(Keys.MadnessGearItem, "Madness Gear", "MadnessGearAudio");
            LethalContent.Items.Register(new DawnItemInfo(EdisonLightbulbKey, Lightbulb()));
            LethalContent.Items.Register(new DawnItemInfo(TuningCylinderKey, Cylinder()));
        }

        /// <summary>A gear item under its key, built and registered on the first call only (the gear piles' bundle
        /// registers the same items through here).</summary>
        public static DawnItemInfo Gear(NamespacedKey<DawnItemInfo> key, string name, string audioName)
        {
            if (LethalContent.Items.TryGetValue(key, out var registered)) return registered;
            var item = NewItem(name, 1.2f, new[] { "Stabilise : [LMB]" });
            var prefab = Prefab(item);
            var gear = prefab.AddComponent<TemporalGearItem>();
            gear.itemProperties = item;
            var spin = Child(prefab, "Gear");
            var mesh = spin.AddComponent<MeshRenderer>();
            mesh.sharedMaterial = Material(name);
            var audio = Source(prefab, audioName, null);
            gear.Set("gearSpinTransform", spin.transform)
                .Set("spinParticles", new[] { Child(spin, "SpinParticles").AddComponent<ParticleSystem>() })
                .Set("gearAudioSource", audio)
                .Set("gearWindUpClip", Clip(name + "WindUp", 4f))
                .Set("gearDistortionFilter", audio.gameObject.AddComponent<AudioDistortionFilter>())
                .Set("gearHighPassFilter", audio.gameObject.AddComponent<AudioHighPassFilter>())
                .Set("spinMaterialRenderers", new Renderer[] { mesh })
                .Set("gearRagdollPrefab", Ragdoll(name));
            var info = new DawnItemInfo(key, item);
            LethalContent.Items.Register(info);
            return info;
        }

        // The shards a broken gear leaves: loose rigidbodies (kinematic, trigger colliders until the break).
        static TemporalGearRagdoll Ragdoll(string name)
        {
            var root = GameObject.CreateAsset(name + "Ragdoll");
            root.layer = LayerMask.NameToLayer("Props");
            var ragdoll = root.AddComponent<TemporalGearRagdoll>();
            Source(root, "BreakAudio", null);
            for (int i = 0; i < 4; i++)
            {
                var shard = Child(root, "Shard" + i);
                shard.transform.localPosition = Quaternion.Euler(0f, 90f * i, 0f) * new Vector3(0.1f, 0f, 0f);
                shard.AddComponent<Rigidbody>().isKinematic = true;
                shard.AddComponent<MeshRenderer>().sharedMaterial = Material(name + "Shard");
                var collider = shard.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = Vector3.one * 0.1f;
            }
            return ragdoll.Set("breakClip", Clip(name + "Break", 2f));
        }

        static Item Lightbulb()
        {
            var item = NewItem("Edison Lightbulb", 1.05f, new string[0]);
            var prefab = Prefab(item);
            var bulb = prefab.AddComponent<EdisonLightbulbItem>();
            bulb.itemProperties = item;
            var glass = Child(prefab, "Bulb").AddComponent<MeshRenderer>();
            glass.sharedMaterial = Material("EdisonLightbulbGlass");
            var outer = Child(prefab, "OuterLight").AddComponent<Light>();
            outer.intensity = 40f;
            var core = Child(prefab, "CoreLight").AddComponent<Light>();
            core.intensity = 10f;
            var flicker = Source(prefab, "EdisonLightbulbLight", Clip("EdisonLightbulbHum", 4f));
            flicker.loop = true;
            flicker.playOnAwake = true;
            bulb.Set("emissiveRenderer", glass).Set("outerLight", outer).Set("coreLight", core).Set("flickerAudioSource", flicker);
            return item;
        }

        static Item Cylinder()
        {
            var item = NewItem("Tuning Cylinder", 1.1f, new string[0]);
            var prefab = Prefab(item);
            var cylinder = prefab.AddComponent<TuningCylinderItem>();
            cylinder.itemProperties = item;
            cylinder.Set("SongAudioSource", Source(prefab, "CylinderSong", null))
                .Set("songClip", Clip("TuningCylinderSong", 60f))
                .Set("SongDisplayName", "Tuning Cylinder Song");
            return item;
        }

        static Item NewItem(string name, float weight, string[] toolTips)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.weight = weight;
            item.toolTips = toolTips;
            return item;
        }

        // The item's network prefab with its scan node.
        static GameObject Prefab(Item item)
        {
            var prefab = GameObject.CreateAsset(item.itemName);
            prefab.layer = LayerMask.NameToLayer("Props");
            prefab.AddComponent<NetworkObject>();
            Child(prefab, "ScanNode").AddComponent<ScanNodeProperties>().headerText = item.itemName;
            item.spawnPrefab = prefab;
            return prefab;
        }
    }
}
