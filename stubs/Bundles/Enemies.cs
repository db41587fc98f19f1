// Stand-in for the enemies in the mod's bundle: the Locust, Sawblade Locust, Corrupt Locust and Bell prefabs (the
// enemy's AI with its NavMeshAgent, a body trigger with the game's collision component, eye, audio sources, light,
// and a model whose Animator holds the states the code plays and the clips' animation events; blank art) and their
// EnemyTypes, registered with DawnLib as the content library does when the bundle loads.
using Dawn;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.ScriptableObjects;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using static Bundles.Weather;

namespace Bundles
{
    public static class Enemies
    {
        /// <summary>The Bell's key (Utils/Keys.cs names only the locusts').</summary>
        public static readonly NamespacedKey<DawnEnemyInfo> BellEnemyInfo = NamespacedKey<DawnEnemyInfo>.From(Keys.Namespace, "bellenemy");

        static DawnEnemyInfo[] infos;

        /// <summary>Registers the four enemies, over any entry already under their keys; they are built once.</summary>
        public static void Register()
        {
            infos ??= new[]
            {
                Locust<LocustEnemyAI>(Keys.LocustEnemyInfo, "Locust", 2, 0.5f, 20,
                    ("attack", 0.35f, "AttackHit"), ("attack", 0.7f, "AttackFinished")),
                Locust<SawbladeLocustEnemyAI>(Keys.SawbladeLocustEnemyInfo, "Sawblade Locust", 4, 1f, 6,
                    ("attack", 0.15f, "Saw"), ("attack", 0.5f, "AttackHit"), ("attack", 1f, "AttackFinished")),
                Locust<CorruptLocustEnemyAI>(Keys.CorruptLocustEnemyInfo, "Corrupt Locust", 3, 1f, 6,
                    ("attack", 0.3f, "LeapStart"), ("attack", 0.6f, "AttackHit"), ("attack", 0.9f, "AttackFinished"),
                    ("grab", 0.4f, "DrillSound"), ("grab", 0.5f, "DrillStart"), ("grab", 2.5f, "DrillEnd"), ("grab", 2.6f, "GrabFinished"),
                    ("grabland", 0.2f, "GrabDetach"), ("grabland", 0.6f, "GrabLandFinished")),
                Bell(),
            };
            foreach (var info in infos) LethalContent.Enemies.Register(info);
        }

        // The body every enemy shares: a networked root with the AI and its agent, a body trigger on the Enemies layer
        // handing contact to the AI, the eye, the creature's two audio sources and a model child with the Animator.
        static T Body<T>(string enemyName, int hp, float power, int maxCount, out EnemyType type, out Collider body, out GameObject model) where T : EnemyAI
        {
            type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = enemyName.Replace(" ", "");
            type.enemyName = enemyName;
            type.PowerLevel = power;
            type.MaxCount = maxCount;
            type.canBeStunned = true;
            var root = GameObject.CreateAsset(type.name);
            root.AddComponent<NetworkObject>();
            root.AddComponent<NavMeshAgent>();
            var ai = root.AddComponent<T>();
            type.enemyPrefab = root;
            var collision = Child(root, "Collision");
            collision.layer = LayerMask.NameToLayer("Enemies");
            collision.tag = "Enemy";
            var box = collision.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.5f, 0f);
            box.size = new Vector3(1f, 1f, 1.2f);
            collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            var eye = Child(root, "Eye");
            eye.transform.localPosition = new Vector3(0f, 0.6f, 0.4f);
            model = Child(root, "Model");
            ai.enemyType = type;
            ai.enemyHP = hp;
            ai.AIIntervalTime = 0.2f;
            ai.eye = eye.transform;
            ai.creatureSFX = Source(root, "CreatureSFX", null);
            ai.creatureVoice = Source(root, "CreatureVoice", null);
            ai.creatureAnimator = model.AddComponent<Animator>();
            body = box;
            return ai;
        }

        static DawnEnemyInfo Locust<T>(NamespacedKey<DawnEnemyInfo> key, string enemyName, int hp, float power, int maxCount, params (string state, float time, string function)[] clipEvents) where T : LocustEnemyBase
        {
            var ai = Body<T>(enemyName, hp, power, maxCount, out var type, out var body, out var model);
            var audio = ScriptableObject.CreateInstance<LocustAudioLibrary>();
            audio.name = type.name + "Audio";
            audio.hurt = Clip(type.name + "Hurt", 0.6f);
            audio.idle = Clip(type.name + "Idle", 1.2f);
            audio.saw = Clip(type.name + "Saw", 0.8f);
            audio.drill = Clip(type.name + "Drill", 2f);
            audio.grab = Clip(type.name + "Grab", 0.5f);
            audio.drillPierce = Clip(type.name + "DrillPierce", 0.4f);
            var shell = Material(type.name + "Shell");
            shell.SetVector(Shader.PropertyToID("_EmissiveColor"), new Vector4(1f, 0.4f, 0.1f, 1f));
            var mesh = model.AddComponent<MeshRenderer>();
            mesh.sharedMaterial = shell;
            var light = Child(model, "Glow").AddComponent<Light>();
            light.intensity = 0.6f;
            light.range = 3f;
            ai.Set("audioProfile", audio)
                .Set("bodyCollider", body)
                .Set("locustLight", light)
                .Set("deadFlickerMeshRenderers", new[] { mesh });
            model.AddComponent<LocustAnimationEvents>();
            var animator = ai.creatureAnimator;
            foreach (var state in new[] { "idle", "walk", "run", "sleep", "wake", "investigate", "attack", "hurt", "die", "grab", "grabland" })
                animator.AddState("Base Layer." + state);
            animator.AddEvent("Base Layer.idle", 1f, "Idle");
            animator.AddEvent("Base Layer.wake", 1.2f, "WakeFinished");
            animator.AddEvent("Base Layer.investigate", 2.5f, "InvestigateFinished");
            animator.AddEvent("Base Layer.hurt", 0f, "Hurt");
            animator.AddEvent("Base Layer.hurt", 0.6f, "HurtFinished");
            animator.AddEvent("Base Layer.die", 0f, "Death");
            foreach (var (state, time, function) in clipEvents) animator.AddEvent("Base Layer." + state, time, function);
            // Locusts come from the storm's rifts (and RoundManager), not from the moons' spawn tables.
            return new DawnEnemyInfo(key, type, new DawnEnemyLocationInfo(), new DawnEnemyLocationInfo());
        }

        static DawnEnemyInfo Bell()
        {
            var ai = Body<BellEnemyAI>("Bell", 5, 1f, 2, out var type, out var body, out var model);
            var alarm = Source(ai.gameObject, "AlarmLoop", null);
            ai.Set("bodyCollider", body)
                .Set("alarmLoopSource", alarm)
                .Set("alarmClip", Clip("BellAlarm", 4f))
                .Set("listenClip", Clip("BellListen", 1.5f))
                .Set("hurtClip", Clip("BellHurt", 0.6f))
                .Set("walkClip", Clip("BellWalk", 2f));
            model.AddComponent<MeshRenderer>().sharedMaterial = Material("BellBody");
            model.AddComponent<BellAnimationEvents>();
            var animator = ai.creatureAnimator;
            foreach (var state in new[] { "idle", "walk", "listen", "hide", "unhide", "alarm", "die" }) animator.AddState(state);
            animator.AddEvent("listen", 0.5f, "Listen");
            animator.AddEvent("listen", 3f, "ListenFinished");
            animator.AddEvent("hide", 1.5f, "HideFinished");
            animator.AddEvent("unhide", 1.5f, "UnhideFinished");
            return new DawnEnemyInfo(BellEnemyInfo, type, inside: new DawnEnemyLocationInfo(20));
        }
    }
}
