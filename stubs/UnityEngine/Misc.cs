// Stand-in for the rest of UnityEngine's CoreModule used here: asset bundles (the host registers the bundles
// that stubs/Bundles builds, by file name), JsonUtility (hands on to Newtonsoft.Json: public and
// [SerializeField] fields) and the editor attributes.
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine;

public class AssetBundle : Object
{
    /// <summary>Stand-in only: the bundles on disk, by file name, as the host lays them beside the plug-in.</summary>
    public static readonly Dictionary<string, Func<AssetBundle>> Files = new Dictionary<string, Func<AssetBundle>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Stand-in only: the bundle's assets by name.</summary>
    public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

    public static AssetBundle LoadFromFile(string path) =>
        path != null && Files.TryGetValue(System.IO.Path.GetFileName(path), out var build) ? build() : null;

    public T LoadAsset<T>(string name) where T : Object
    {
        if (name == null) return null;
        if (assets.TryGetValue(name, out var a) || assets.TryGetValue(System.IO.Path.GetFileNameWithoutExtension(name), out a))
            return a as T;
        return null;
    }

    public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
    public void Unload(bool unloadAllLoadedObjects) { }
}

/// <summary>The game's persistent data folder, where its save files lie (the stand-in's: one in the temp folder per process).</summary>
public static class Application
{
    public static string persistentDataPath { get; } =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UnityPersistentData-" + System.Diagnostics.Process.GetCurrentProcess().Id);
}

public static class JsonUtility
{
    class UnityFields : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
            objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                .Cast<MemberInfo>().ToList();

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            p.Readable = p.Writable = true;
            return p;
        }
    }

    static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new UnityFields() };
    public static string ToJson(object o) => o == null ? "" : JsonConvert.SerializeObject(o, settings);
    public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
}

[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Field)]
public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
[AttributeUsage(AttributeTargets.Field)]
public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
[AttributeUsage(AttributeTargets.Field)]
public class MinAttribute : Attribute { public MinAttribute(float min) { } }
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
[AttributeUsage(AttributeTargets.Class)]
public class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public int order { get; set; } public string fileName { get; set; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
