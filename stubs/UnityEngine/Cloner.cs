// Stand-in for Unity's Instantiate (CoreModule): copies an object the way Unity's serializer does. Each component
// of the copy is a new instance (field initialisers run) that gets the original's serialized fields (public or
// [SerializeField], not [NonSerialized]); references to objects inside the copied hierarchy point at the copy's own.
using System.Linq;
using System.Reflection;

namespace UnityEngine;

internal static class Cloner
{
    internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<Object, Object>();
        GameObject root = original switch { GameObject g => g, Component c => c.gameObject, _ => null };
        if (original is Material material) return (T)(Object)new Material(material) { name = material.name + "(Clone)" };
        if (root == null)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        var cloneRoot = CloneTree(root, map);
        cloneRoot.name = root.name + "(Clone)";
        foreach (var pair in map.ToArray())
            if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
        var rt = cloneRoot.transform;
        var st = root.transform;
        if (position.HasValue)
        {
            rt.SetParent(parent, false);
            rt.position = position.Value;
            rt.rotation = rotation ?? Quaternion.identity;
        }
        else
        {
            rt.SetParent(parent, false);
            rt.localPosition = st.localPosition;
            rt.localRotation = st.localRotation;
        }
        rt.localScale = st.localScale;
        // The copy comes to life (Awake, OnEnable) once it is fully built.
        Engine.ActivationChanged(cloneRoot, false);
        return (T)map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
        map[src] = go;
        map[src.transform] = go.transform;
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        // Components are made now without messages; the tree wakes at the end.
        go.active = src.activeSelf;
        foreach (var c in src.components)
        {
            if (c is Transform || c.destroyed) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            copy.gameObjectRef = go;
            copy.name = go.name;
            if (c is Behaviour b) ((Behaviour)copy).isEnabled = b.enabled;
            go.components.Add(copy);
            map[c] = copy;
        }
        foreach (var child in src.transform.children)
        {
            var cc = CloneTree(child.gameObject, map);
            cc.transform.parentRef = go.transform;
            go.transform.children.Add(cc.transform);
            cc.transform.localPosition = child.localPosition;
            cc.transform.localRotation = child.localRotation;
            cc.transform.localScale = child.localScale;
        }
        return go;
    }

    static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
        {
            // The stand-ins' own components keep their state in fields and auto-properties, which
            // Unity's native serializer would save: all of them are copied.
            bool standIn = t.Assembly == typeof(Object).Assembly;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                if (standIn || f.IsPublic || f.IsDefined(typeof(SerializeField))) yield return f;
            }
        }
    }

    static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
    {
        foreach (var f in SerializedFields(src.GetType()))
            if (Copyable(f.FieldType)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
    }

    static bool Copyable(Type t) =>
        t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType
        || t.IsArray && Copyable(t.GetElementType())
        || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0])
        || t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);

    static object CopyValue(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            // A null value stays null here, whereas Unity's serializer gives a null field of a
            // custom serializable class a fresh instance in the copy.
            case null: return null;
            case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
            case string _: return v;
            case Array a:
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) list.Add(CopyValue(e, map));
                return list;
        }
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum) return v;
        if (type.IsValueType && type.Namespace != null && type.Namespace.StartsWith("UnityEngine") && !HasObjectFields(type)) return v;
        var copy = type.IsValueType ? v : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        // A struct is first copied whole, so its fields that are not serialized keep the
        // original's values in the copy; Unity's serializer leaves such fields at their defaults.
        if (type.IsValueType) copy = RuntimeHelpers(v);
        CopyFields(v, copy, map);
        return copy;
    }

    static bool HasObjectFields(Type t) =>
        t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => typeof(Object).IsAssignableFrom(f.FieldType));

    static object RuntimeHelpers(object boxedStruct) =>
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxedStruct, null);
}
