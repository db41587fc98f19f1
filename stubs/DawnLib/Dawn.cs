// Stand-in for DawnLib (the content library): namespaced keys, the content registries with tags, the Dawn*Info
// classes with their GetDawnInfo extensions, and the item save events the game's save and load raise. The host
// (stubs/Bundles, the tests) registers content with Register.
using System.Linq;

namespace Dawn
{
    public interface INamespaced { NamespacedKey Key { get; } }
    public interface INamespaced<T> : INamespaced where T : INamespaced<T> { NamespacedKey<T> TypedKey { get; } }

    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        public const string VanillaNamespace = "lethal_company";
        protected NamespacedKey(string @namespace, string key) { Namespace = @namespace; Key = key; }
        public string Namespace { get; }
        public string Key { get; }

        static bool Valid(string s) => !string.IsNullOrEmpty(s) && s.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-');
        static string Normalize(string s) => s.Trim().Replace(' ', '_').ToLowerInvariant();

        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(Normalize(@namespace), Normalize(key));
        public static NamespacedKey Vanilla(string key) => From(VanillaNamespace, key);
        public static NamespacedKey Parse(string input) =>
            TryParse(input, out var key) ? key : throw new FormatException($"'{input}' is not a namespaced key (namespace:key)");
        public static bool TryParse(string input, out NamespacedKey result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var parts = input.Trim().Split(':');
            if (parts.Length != 2 || !Valid(parts[0]) || !Valid(parts[1])) return false;
            result = new NamespacedKey(parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant());
            return true;
        }
        public NamespacedKey<T> AsTyped<T>() where T : INamespaced => new NamespacedKey<T>(Namespace, Key);

        public bool Equals(NamespacedKey other) => other is not null && other.Namespace == Namespace && other.Key == Key;
        public override bool Equals(object obj) => obj is NamespacedKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => Namespace + ":" + Key;
        public static bool operator ==(NamespacedKey a, NamespacedKey b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NamespacedKey a, NamespacedKey b) => !(a == b);
    }

    public sealed class NamespacedKey<T> : NamespacedKey where T : INamespaced
    {
        internal NamespacedKey(string @namespace, string key) : base(@namespace, key) { }
        public static new NamespacedKey<T> From(string @namespace, string key) => NamespacedKey.From(@namespace, key).AsTyped<T>();
    }

    public abstract class DawnBaseInfo<T> : INamespaced<T> where T : DawnBaseInfo<T>
    {
        readonly HashSet<NamespacedKey> tags;
        protected DawnBaseInfo(NamespacedKey<T> key, IEnumerable<NamespacedKey> tags)
        {
            TypedKey = key;
            this.tags = new HashSet<NamespacedKey>(tags ?? Enumerable.Empty<NamespacedKey>());
        }
        public NamespacedKey<T> TypedKey { get; }
        public NamespacedKey Key => TypedKey;
        public bool HasTag(NamespacedKey tag) => tags.Contains(tag);
    }

    public class DawnEnemyLocationInfo
    {
        public DawnEnemyLocationInfo(int weight = 0) { Weight = weight; }
        public int Weight { get; }
    }

    public sealed class DawnEnemyInfo : DawnBaseInfo<DawnEnemyInfo>
    {
        public DawnEnemyInfo(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, DawnEnemyLocationInfo inside = null,
            DawnEnemyLocationInfo outside = null, DawnEnemyLocationInfo daytime = null, IEnumerable<NamespacedKey> tags = null)
            : base(key, tags) { EnemyType = enemyType; Inside = inside; Outside = outside; Daytime = daytime; }
        public EnemyType EnemyType { get; }
        public DawnEnemyLocationInfo Inside { get; }
        public DawnEnemyLocationInfo Outside { get; }
        public DawnEnemyLocationInfo Daytime { get; }
    }

    public sealed class DawnItemInfo : DawnBaseInfo<DawnItemInfo>
    {
        public DawnItemInfo(NamespacedKey<DawnItemInfo> key, Item item, IEnumerable<NamespacedKey> tags = null) : base(key, tags) { Item = item; }
        public Item Item { get; }
    }

    public sealed class DawnMoonInfo : DawnBaseInfo<DawnMoonInfo>
    {
        public DawnMoonInfo(NamespacedKey<DawnMoonInfo> key, SelectableLevel level, IEnumerable<NamespacedKey> tags = null) : base(key, tags) { Level = level; }
        public SelectableLevel Level { get; }
    }

    public sealed class DawnWeatherEffectInfo : DawnBaseInfo<DawnWeatherEffectInfo>
    {
        public DawnWeatherEffectInfo(NamespacedKey<DawnWeatherEffectInfo> key, GameObject effectObject, IEnumerable<NamespacedKey> tags = null)
            : base(key, tags) { EffectObject = effectObject; }
        /// <summary>The weather's effect object, enabled while the weather runs on the current moon.</summary>
        public GameObject EffectObject { get; }
    }

    /// <summary>Marks a map object's prefab with its Dawn key.</summary>
    public class DawnMapObjectNamespacedKeyContainer : MonoBehaviour
    {
        public NamespacedKey Value { get; internal set; }
        public void SetKey(NamespacedKey key) => Value = key;
    }

    public class Registry<T> : IEnumerable<KeyValuePair<NamespacedKey<T>, T>> where T : INamespaced<T>
    {
        readonly Dictionary<NamespacedKey<T>, T> entries = new Dictionary<NamespacedKey<T>, T>();
        public int Count => entries.Count;
        public void Register(T info) => entries[info.TypedKey] = info;
        public bool Remove(NamespacedKey<T> key) => entries.Remove(key);
        public bool TryGetValue(NamespacedKey<T> key, out T info) => entries.TryGetValue(key, out info);
        public bool ContainsKey(NamespacedKey<T> key) => entries.ContainsKey(key);
        public IEnumerable<T> Values => entries.Values;
        public IEnumerator<KeyValuePair<NamespacedKey<T>, T>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TaggedRegistry<T> : Registry<T> where T : DawnBaseInfo<T>
    {
        public IEnumerable<T> WithTag(NamespacedKey tag) => Values.Where(v => v.HasTag(tag));
    }

    public static class LethalContent
    {
        public static TaggedRegistry<DawnEnemyInfo> Enemies = new TaggedRegistry<DawnEnemyInfo>();
        public static TaggedRegistry<DawnItemInfo> Items = new TaggedRegistry<DawnItemInfo>();
        public static TaggedRegistry<DawnMoonInfo> Moons = new TaggedRegistry<DawnMoonInfo>();
        public static TaggedRegistry<DawnWeatherEffectInfo> Weathers = new TaggedRegistry<DawnWeatherEffectInfo>();
    }

    public static class EnemyTypeExtensions
    {
        public static DawnEnemyInfo GetDawnInfo(this EnemyType enemyType) =>
            enemyType == null ? null : LethalContent.Enemies.Values.FirstOrDefault(i => i.EnemyType == enemyType);
    }

    public static class ItemExtensions
    {
        public static DawnItemInfo GetDawnInfo(this Item item) =>
            item == null ? null : LethalContent.Items.Values.FirstOrDefault(i => i.Item == item);
    }

    public static class SelectableLevelExtensions
    {
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel selectableLevel) =>
            selectableLevel == null ? null : LethalContent.Moons.Values.FirstOrDefault(i => i.Level == selectableLevel);
    }
}

namespace Dawn.Internal
{
    /// <summary>Raised for each item the game saves (collect its extra data) and loads (hand its extra data back).</summary>
    public static class DawnItemSaveEvents
    {
        public static event Action<GrabbableObject, JObject> OnCollectExtraSaveData;
        public static event Action<GrabbableObject, JObject> OnLoadExtraSaveData;
        public static void CollectExtraSaveData(GrabbableObject item, JObject data) => OnCollectExtraSaveData?.Invoke(item, data);
        public static void LoadExtraSaveData(GrabbableObject item, JObject data) => OnLoadExtraSaveData?.Invoke(item, data);
    }
}
