// Stand-in for the Temporal Storm weather effect object as the mod's bundle holds it: a GameObject with
// TemporalStorm and the sources, clips, volumes, constraints, materials and libraries its serialized fields
// read (blank art). DawnLib enables it on a moon whose weather is the Temporal Storm.
using Dawn;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Bundles
{
    public static class Weather
    {
        /// <summary>The weather's effect object (an asset: the host instantiates it into the level).</summary>
        public static GameObject Build()
        {
            var root = GameObject.CreateAsset("TemporalStormWeather");
            root.SetActive(false);
            var storm = root.AddComponent<TemporalStorm>();
            storm.Set("hazardLibrary", Hazards.Library());
            storm.Set("ambienceLibrary", Ambience());
            storm.Set("landingStingerSource", Source(root, "LandingStinger", Clip("TemporalStormStinger", 6f)));
            foreach (var (field, name) in new[] { ("lowInstability", "Low"), ("mediumInstability", "Medium"), ("highInstability", "High"), ("extremeInstability", "Extreme") })
                storm.Set(field, new TemporalStorm.AudioLoopSettings { AudioSource = Source(root, name + "InstabilityLoop", null), AudioClip = Clip(name + "InstabilityLoop", 30f) });
            storm.Set("visuals", new TemporalStorm.VisualSettings
            {
                PositionConstraint = Constraint(root, "StormVisuals"),
                Volume = Volume(root, "StormVolume", Profile()),
                AirborneRustParticles = Child(root, "AirborneRust").transform,
            });
            storm.Set("entityGlitch", new TemporalStorm.EntityGlitchSettings { OpaqueMaterial = Material("EntityGlitchOpaque"), TransparentMaterial = Material("EntityGlitchTransparent") });
            var decals = Constraint(root, "RustDecals");
            decals.gameObject.AddComponent<DecalProjector>().material = Material("RustDecal");
            storm.Set("rustDecals", new TemporalStorm.RustDecalSettings { PositionConstraint = decals });
            var warnings = Child(root, "Warnings");
            storm.Set("warnings", new TemporalStorm.WarningSettings
            {
                Volume = Child(warnings, "WarningVolume").AddComponent<Volume>(),
                ApproachingClip = Clip("WarningApproaching", 8f),
                ImminentClip = Clip("WarningImminent", 8f),
                LowStabilityClip = Clip("WarningLowStability", 8f),
                WaningBellClip = Clip("WaningBell", 4f),
                BellClip = Clip("WarningBell", 3f),
                BassClipA = Clip("WarningBassA", 2f),
                BassClipB = Clip("WarningBassB", 2f),
                Sources = new TemporalStorm.WarningAudioSources
                {
                    WarningSource = Source(warnings, "WarningSource", null),
                    BellSource = Source(warnings, "BellSource", null),
                    BassSourceA = Source(warnings, "BassSourceA", null),
                    BassSourceB = Source(warnings, "BassSourceB", null),
                },
            });
            var sky = Constraint(root, "SkyGears");
            var gears = new Transform[7];
            for (int i = 0; i < gears.Length; i++)
            {
                var gear = Child(sky.gameObject, "SkyGear" + i);
                gear.AddComponent<MeshRenderer>().sharedMaterial = Material("SkyGear");
                gear.AddComponent<BoxCollider>().isTrigger = true;
                gears[i] = gear.transform;
            }
            storm.Set("skyGear", new TemporalStorm.SkyGearSettings { PositionConstraint = sky, Transforms = gears });
            storm.Set("itemEffects", new TemporalStorm.ItemEffectSettings { OpaqueMaterial = Material("ItemEffectOpaque"), TransparentMaterial = Material("ItemEffectTransparent"), StatusClip = Clip("ItemStatus", 1f) });
            storm.Set("screenWarp", new TemporalStorm.ScreenWarpSettings { Shader = new Shader { name = "TemporalStorm/ScreenWarp" } });
            Thunderlord.Build(root, storm);
            Sky.Build(root, storm);
            storm.Set("pitchBlacklist", Sound.PitchBlacklist(root));
            return root;
        }

        static TemporalStormAmbienceLibrary Ambience()
        {
            var library = ScriptableObject.CreateInstance<TemporalStormAmbienceLibrary>();
            RandomAudioClip[] Pool(string name, int count)
            {
                var pool = new RandomAudioClip[count];
                for (int i = 0; i < count; i++) pool[i] = new RandomAudioClip { audioClip = Clip($"{name}Ambience{i}", 5f), chance = 100 };
                return pool;
            }
            library.insideAmbienceTemporalInstability = Pool("Inside", 3);
            library.shipAmbienceTemporalInstability = Pool("Ship", 3);
            library.outsideAmbienceTemporalInstability = Pool("Outside", 3);
            return library;
        }

        static Volume Volume(GameObject parent, string name, VolumeProfile profile)
        {
            var volume = Child(parent, name).AddComponent<Volume>();
            volume.profile = profile;
            return volume;
        }

        static VolumeProfile Profile()
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.components.Add(ScriptableObject.CreateInstance<Fog>());
            return profile;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        internal static AudioSource Source(GameObject parent, string name, AudioClip clip)
        {
            var source = Child(parent, name).AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            return source;
        }

        internal static PositionConstraint Constraint(GameObject parent, string name)
        {
            var constraint = Child(parent, name).AddComponent<PositionConstraint>();
            constraint.AddSource(new ConstraintSource { weight = 1f });
            return constraint;
        }

        /// <summary>A blank clip of that many seconds.</summary>
        internal static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

        internal static Material Material(string name) => new Material(new Shader { name = "HDRP/Lit" }) { name = name };
    }
}
