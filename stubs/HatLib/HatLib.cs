// Stand-in for HatLib (a helper library for this game's mods): round events raised by its own Harmony postfixes
// on the game's methods, coroutine and audio helpers, item lookups and spawns, network-reference waits,
// local-player triggers, saved strings (DawnSaveSync), config binding with ranges, ship bounds and held-item
// animator swaps. Each does what its name and its callers say.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Dawn;
using HarmonyLib;

namespace HatLib
{
    /// <summary>Round moments: OnRoundStart when a round starts (StartOfRound.StartGame), OnShipItemsLoaded when the
    /// ship's saved items are loaded, OnShipLeft when the ship leaves, OnRoundEnd when it has left, OnDestroy
    /// when StartOfRound is destroyed, OnLocalDisconnect when this peer disconnects.</summary>
    public static class RoundEvents
    {
        public static event Action<StartOfRound> OnRoundStart;
        public static event Action<StartOfRound> OnShipItemsLoaded;
        public static event Action<StartOfRound> OnShipLeft;
        public static event Action<StartOfRound> OnRoundEnd;
        public static event Action<StartOfRound> OnDestroy;
        public static event Action<StartOfRound> OnLocalDisconnect;

        static RoundEvents()
        {
            var harmony = new Harmony("hatlib.roundevents");
            void Post(Type type, string method, string handler) =>
                harmony.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(RoundEvents), handler));
            Post(typeof(StartOfRound), nameof(StartOfRound.StartGame), nameof(RoundStarted));
            Post(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems), nameof(ShipItemsLoaded));
            Post(typeof(StartOfRound), nameof(StartOfRound.ShipLeave), nameof(ShipLeft));
            Post(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft), nameof(RoundEnded));
            Post(typeof(StartOfRound), nameof(StartOfRound.OnDestroy), nameof(Destroyed));
            Post(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect), nameof(Disconnected));
        }

        static void RoundStarted(StartOfRound __instance) => OnRoundStart?.Invoke(__instance);
        static void ShipItemsLoaded(StartOfRound __instance) => OnShipItemsLoaded?.Invoke(__instance);
        static void ShipLeft(StartOfRound __instance) => OnShipLeft?.Invoke(__instance);
        static void RoundEnded(StartOfRound __instance) => OnRoundEnd?.Invoke(__instance);
        static void Destroyed(StartOfRound __instance) => OnDestroy?.Invoke(__instance);
        static void Disconnected() => OnLocalDisconnect?.Invoke(StartOfRound.Instance);
    }
}

namespace HatLib.Tools
{
    public static class CoroutineTools
    {
        public static Coroutine Start(this MonoBehaviour node, ref Coroutine coroutine, IEnumerator routine)
        {
            if (coroutine == null && node != null && node.isActiveAndEnabled) coroutine = node.StartCoroutine(routine);
            return coroutine;
        }
        public static Coroutine Restart(this MonoBehaviour node, ref Coroutine coroutine, IEnumerator routine)
        {
            Stop(node, ref coroutine);
            if (node != null && node.isActiveAndEnabled) coroutine = node.StartCoroutine(routine);
            return coroutine;
        }
        public static void Stop(this MonoBehaviour node, ref Coroutine routine)
        {
            if (routine != null && node != null) node.StopCoroutine(routine);
            routine = null;
        }
        public static Coroutine NextFrame(this MonoBehaviour node, Action action) => node.StartCoroutine(AfterFrame(action));
        static IEnumerator AfterFrame(Action action)
        {
            yield return null;
            action();
        }
    }

    public static class AudioTools
    {
        public static bool Load(this AudioClip clip) => clip != null && clip.LoadAudioData();
        public static bool Unload(this AudioClip clip) => clip != null && clip.UnloadAudioData();
        public static void PlayOneShot(this AudioSource source, AudioClip clip)
        {
            if (source != null && clip != null) source.PlayOneShot(clip);
        }
        /// <summary>Stops the source; a gentle stop also lets its loop end rather than cutting it (here: the same).</summary>
        public static void Stop(this AudioSource source, bool gentleStop = true)
        {
            if (source == null) return;
            source.Stop();
        }
        public static void StopMany(params AudioSource[] sources) { foreach (var s in sources) Stop(s); }
        public static void SwapClip(this AudioSource source, AudioClip audioClip, bool play = true)
        {
            if (source == null) return;
            if (source.clip == audioClip && source.isPlaying) return;
            source.clip = audioClip;
            if (play && audioClip != null) source.Play();
        }
    }

    public static class FindItems
    {
        public static List<GrabbableObject> Active(Func<GrabbableObject, bool> predicate = null) =>
            Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(i => predicate == null || predicate(i)).ToList();

        public static GrabbableObject ClosestTo(Vector3 position, float maxDistance, Func<GrabbableObject, bool> predicate) =>
            Closest(Active(predicate), position, maxDistance);

        public static GrabbableObject ClosestTo(NamespacedKey<DawnItemInfo> key, Vector3 position, float maxDistance, IEnumerable<GrabbableObject> candidates) =>
            Closest(candidates.Where(i => i != null && DawnKey(i) == key), position, maxDistance);

        static GrabbableObject Closest(IEnumerable<GrabbableObject> items, Vector3 position, float maxDistance) =>
            items.Where(i => i != null && Vector3.Distance(i.transform.position, position) <= maxDistance)
                .OrderBy(i => Vector3.Distance(i.transform.position, position)).FirstOrDefault();

        public static NamespacedKey<DawnItemInfo> DawnKey(GrabbableObject item) => item?.itemProperties?.GetDawnInfo()?.TypedKey;
    }

    public static class PrefabSpawns
    {
        /// <summary>Makes the item's prefab on the server, not yet network-spawned: the caller places it, then spawns it.</summary>
        public static bool Grabbable(Item item, Vector3 position, Quaternion rotation, out GrabbableObject grabbable, out NetworkObject networkObject)
        {
            grabbable = null; networkObject = null;
            if (item == null || item.spawnPrefab == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return false;
            var go = Object.Instantiate(item.spawnPrefab, position, rotation);
            grabbable = go.GetComponent<GrabbableObject>();
            networkObject = go.GetComponent<NetworkObject>();
            if (grabbable == null || networkObject == null) { Object.Destroy(go); grabbable = null; networkObject = null; return false; }
            return true;
        }

        public static T Component<T>(T prefab, Vector3 position, Quaternion rotation) where T : Component
        {
            if (prefab == null) return null;
            var copy = Object.Instantiate(prefab, position, rotation);
            var no = copy.GetComponent<NetworkObject>();
            if (no != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && !no.IsSpawned) no.Spawn();
            return copy;
        }
    }

    public static class GrabbablePlacement
    {
        /// <summary>Puts a loose item at a pose under a parent.</summary>
        public static bool Place(GrabbableObject item, Transform parent, Vector3 position, Quaternion rotation)
        {
            if (item == null || item.isHeld || item.isHeldByEnemy) return false;
            item.transform.SetParent(parent, true);
            item.transform.SetPositionAndRotation(position, rotation);
            return true;
        }
    }

    public static class NetworkRefs
    {
        /// <summary>Calls onReady with the referenced object's T once it has spawned here (after extraFrames), or gives up after the timeout.</summary>
        public static void WhenReady<T>(MonoBehaviour owner, NetworkObjectReference reference, Action<T> onReady, float timeoutSeconds = 5, int extraFrames = 0)
        {
            if (owner == null || !owner.isActiveAndEnabled)
            {
                if (reference.TryGet(out var now) && now.TryGetComponent(out T ready)) onReady(ready);
                return;
            }
            owner.StartCoroutine(Wait(reference, onReady, timeoutSeconds, extraFrames));
        }

        static IEnumerator Wait<T>(NetworkObjectReference reference, Action<T> onReady, float timeoutSeconds, int extraFrames)
        {
            float until = Time.time + timeoutSeconds;
            NetworkObject obj;
            while (!reference.TryGet(out obj))
            {
                if (Time.time > until) yield break;
                yield return null;
            }
            for (int i = 0; i < extraFrames; i++) yield return null;
            if (obj != null && obj.TryGetComponent(out T component)) onReady(component);
        }
    }

    public static class LocalPlayerCollider
    {
        /// <summary>True for a collider of the local player (not dead).</summary>
        public static bool Matches(Collider collider)
        {
            if (collider == null || GameNetworkManager.Instance == null) return false;
            var local = GameNetworkManager.Instance.localPlayerController;
            return local != null && !local.isPlayerDead && collider.GetComponentInParent<PlayerControllerB>() == local;
        }
    }

    /// <summary>Watches a trigger collider and tells when the local player enters and leaves it; disabling forgets who is inside.</summary>
    public class LocalPlayerTrigger : MonoBehaviour
    {
        readonly HashSet<Collider> inside = new HashSet<Collider>();
        public event Action<Collider> Entered;
        public event Action<Collider> Exited;

        public static LocalPlayerTrigger Arm(Collider collider)
        {
            if (collider == null) return null;
            collider.isTrigger = true;
            return collider.GetComponent<LocalPlayerTrigger>() ?? collider.gameObject.AddComponent<LocalPlayerTrigger>();
        }

        void OnDisable() => inside.Clear();

        void OnTriggerEnter(Collider other)
        {
            if (!LocalPlayerCollider.Matches(other) || !inside.Add(other)) return;
            Entered?.Invoke(other);
        }

        void OnTriggerExit(Collider other)
        {
            if (!inside.Remove(other)) return;
            Exited?.Invoke(other);
        }
    }

    /// <summary>A named string saved with the game: write() is called when the game saves, restore() with the saved text when it loads.</summary>
    public class DawnSaveSync
    {
        static readonly Dictionary<NamespacedKey, DawnSaveSync> bound = new Dictionary<NamespacedKey, DawnSaveSync>();
        readonly NamespacedKey key;
        readonly Func<string> write;
        readonly Action<string> restore;
        readonly bool restoreOnClients;
        bool enabled = true;

        DawnSaveSync(NamespacedKey key, Func<string> write, Action<string> restore, bool restoreOnClients)
        { this.key = key; this.write = write; this.restore = restore; this.restoreOnClients = restoreOnClients; }

        public static DawnSaveSync Bind(NamespacedKey key, Func<string> write, Action<string> restore, bool b)
        {
            var sync = new DawnSaveSync(key, write, restore, b);
            bound[key] = sync;
            return sync;
        }

        public void Disable()
        {
            enabled = false;
            if (bound.TryGetValue(key, out var s) && s == this) bound.Remove(key);
        }

        /// <summary>The game's save: each bound string, by key.</summary>
        public static Dictionary<string, string> Collect()
        {
            var data = new Dictionary<string, string>();
            foreach (var s in bound.Values.ToArray())
                if (s.enabled) data[s.key.ToString()] = s.write();
            return data;
        }

        /// <summary>The game's load: hands each saved string to its binding.</summary>
        public static void Restore(IDictionary<string, string> data)
        {
            foreach (var s in bound.Values.ToArray())
                if (s.enabled && data.TryGetValue(s.key.ToString(), out var text)) s.restore(text);
        }
    }

    /// <summary>Binds entries into the config file named by the GUID (in BepInEx's config folder), with optional ranges.</summary>
    public class DuskConfigInjector
    {
        readonly ConfigFile file;
        public DuskConfigInjector(string guid) { file = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true); }
        public ConfigFile File => file;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            file.Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description, T minValue, T maxValue)
        {
            var range = (AcceptableValueBase)Activator.CreateInstance(typeof(AcceptableValueRange<>).MakeGenericType(typeof(T)), minValue, maxValue);
            return file.Bind(section, key, defaultValue, new ConfigDescription(description, range));
        }
    }

    public static class ShipBoundsRegistry
    {
        static readonly List<Collider> extra = new List<Collider>();
        public static void Register(Collider bounds) => extra.Add(bounds);
        /// <summary>Inside the ship's bounds (StartOfRound.shipBounds) or any registered extension.</summary>
        public static bool Contains(Vector3 position)
        {
            var sor = StartOfRound.Instance;
            if (sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(position)) return true;
            return extra.Any(c => c != null && c.bounds.Contains(position));
        }
    }

    /// <summary>How a held item swaps the player's animator (the override controller it uses).</summary>
    [Serializable]
    public class PlayerAnimatorSwap
    {
        public RuntimeAnimatorController overrideController;
        public PlayerAnimatorSwap() { }
    }

    /// <summary>Swaps a player's held-item animator and restores the one it replaced.</summary>
    public class PlayerAnimatorTools
    {
        PlayerControllerB swapped;
        RuntimeAnimatorController original;
        public PlayerAnimatorTools() { }
        public void SwapHeld(PlayerControllerB player, PlayerAnimatorSwap swap)
        {
            Restore();
            if (player == null || player.playerBodyAnimator == null || swap?.overrideController == null) return;
            swapped = player;
            original = player.playerBodyAnimator.runtimeAnimatorController;
            player.playerBodyAnimator.runtimeAnimatorController = swap.overrideController;
        }
        public void Restore()
        {
            if (swapped != null && swapped.playerBodyAnimator != null) swapped.playerBodyAnimator.runtimeAnimatorController = original;
            swapped = null;
            original = null;
        }
    }
}
