// Stand-in for the Thunderlord in the Temporal Storm weather object of the mod's bundle: the creature that follows
// the camera and circles the horizon (ThunderlordManager with its orbit root and visual), its Animator with the
// animation events its roar clip fires (ThunderlordAnimationEvents), the roar shockwave, the roar aura anchor,
// and the audio sources, clips and thunder library TemporalStorm's Thunderlord settings read (blank art).
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.TemporalStormManagers;
using UnityEngine;

namespace Bundles
{
    public static class Thunderlord
    {
        /// <summary>The roar clip's animation events (seconds after the RoarTrigger): the orbit slows and the
        /// background audio dips, the anticipation, the roar itself with its effects, then the orbit resumes.</summary>
        static readonly (float time, string function)[] RoarEvents =
        {
            (0f, nameof(ThunderlordAnimationEvents.StartSlowdown)),
            (0.5f, nameof(ThunderlordAnimationEvents.PlayAnticipation)),
            (2f, nameof(ThunderlordAnimationEvents.StopMoving)),
            (2.5f, nameof(ThunderlordAnimationEvents.PlayRoarSound)),
            (2.5f, nameof(ThunderlordAnimationEvents.ExecuteRoarEffects)),
            (8f, nameof(ThunderlordAnimationEvents.StartResumeMoving)),
            (11f, nameof(ThunderlordAnimationEvents.FinishResumeMoving)),
        };

        internal static void Build(GameObject root, TemporalStorm storm)
        {
            var thunderlord = Weather.Child(root, "Thunderlord");
            thunderlord.AddComponent<ThunderlordManager>();
            var constraint = thunderlord.AddComponent<UnityEngine.Animations.PositionConstraint>();
            constraint.AddSource(new UnityEngine.Animations.ConstraintSource { weight = 1f });
            var orbit = Weather.Child(thunderlord, "ThunderlordOrbit");
            var visual = Weather.Child(orbit, "ThunderlordVisual");
            Weather.Child(visual, "ThunderlordMesh").AddComponent<SkinnedMeshRenderer>().sharedMaterial = Weather.Material("Thunderlord");

            var animator = visual.AddComponent<Animator>();
            foreach (var (time, function) in RoarEvents) animator.AddEvent("RoarTrigger", time, function);
            var events = visual.AddComponent<ThunderlordAnimationEvents>();

            // The shockwave rings out from the Thunderlord: its sphere grows 5 units of scale a second for 5 seconds,
            // to 600 m.
            var shockwave = Weather.Child(visual, "RoarShockwave");
            var shockwaveCollider = shockwave.AddComponent<SphereCollider>();
            shockwaveCollider.radius = 24f;
            shockwaveCollider.isTrigger = true;
            var whoosh = shockwave.AddComponent<AudioSource>();
            whoosh.playOnAwake = false;
            whoosh.clip = Weather.Clip("ThunderlordShockwaveWhoosh", 2f);

            var library = ScriptableObject.CreateInstance<ThunderlordRoarThunderLibrary>();
            for (int i = 0; i < library.thunderClips.Length; i++) library.thunderClips[i] = Weather.Clip("ThunderlordRoarThunder" + i, 4f);

            storm.Set("thunderlord", new TemporalStorm.ThunderlordSettings
            {
                PositionConstraint = constraint,
                OrbitRoot = orbit.transform,
                VisualTransform = visual.transform,
                AnimationEvents = events,
                RoarShockwave = shockwave.AddComponent<ThunderlordRoarShockwave>(),
                RoarAura = Weather.Child(visual, "RoarAura").transform,
            });
            storm.Set("thunderlordAudio", new TemporalStorm.ThunderlordAudioSettings
            {
                AudioSource = Weather.Source(visual, "ThunderlordAudio", null),
                StepClipOne = Weather.Clip("ThunderlordStep1", 1.5f),
                StepClipTwo = Weather.Clip("ThunderlordStep2", 1.5f),
                StepClipThree = Weather.Clip("ThunderlordStep3", 1.5f),
                AnticipationSource = Weather.Source(visual, "ThunderlordAnticipation", null),
                AnticipationClip = Weather.Clip("ThunderlordAnticipation", 2f),
                RoarLibrary = library,
                ShockwaveCollider = shockwaveCollider,
                ShockwaveAudioSource = whoosh,
                RoarClips = new[] { Weather.Clip("ThunderlordRoar0", 5f), Weather.Clip("ThunderlordRoar1", 5f) },
            });
        }
    }
}
