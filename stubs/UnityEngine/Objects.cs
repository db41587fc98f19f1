// Stand-in for UnityEngine's object model (CoreModule): objects, GameObjects, components, the transform
// hierarchy, MonoBehaviour messages and coroutines, Instantiate/Destroy and a frame loop that the host drives
// with the stand-in-only call Time.Step.
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's object model and drives it from one host call: Time.Step runs Engine.Frame,
/// which sends Start, Update and LateUpdate by reflection, runs posted async continuations and
/// coroutines, updates triggers and carries out queued destroys. Each Object's constructor adds it
/// to a live list that the Find methods and the frame loop read, and destroyed objects compare
/// equal to null. Activation and enable changes pass through Engine, which sends Awake, OnEnable
/// and OnDisable.
/// </summary>
public enum HideFlags { None }
public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None }

public class Object
{
    static int nextId;
    internal static readonly List<Object> Live = new List<Object>();
    readonly int instanceId = ++nextId;
    internal bool destroyed;

    public Object() { Live.Add(this); }

    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => instanceId;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o != null;
    public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
    public override int GetHashCode() => instanceId;
    public override string ToString() => $"{name} ({GetType().Name})";

    public static void Destroy(Object obj) { if (obj != null) Engine.QueueDestroy(obj); }
    public static void Destroy(Object obj, float t) { if (obj != null) Engine.QueueDestroy(obj, t); }
    public static void DestroyImmediate(Object obj) { if (obj != null) Engine.DestroyNow(obj); }

    // Objects in the scene: live, not destroyed, not part of a prefab or other asset.
    static IEnumerable<T> SceneObjects<T>(bool includeInactive)
    {
        foreach (var o in Live.ToArray())
        {
            if (o.destroyed || o is not T t) continue;
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) continue;
            if (go.IsAsset || (!includeInactive && !(o is Behaviour b ? b.isActiveAndEnabled : go.activeInHierarchy))) continue;
            yield return t;
        }
    }

    public static T FindFirstObjectByType<T>() => SceneObjects<T>(false).FirstOrDefault();
    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) =>
        SceneObjects<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) => SceneObjects<T>(false).ToArray();
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
        SceneObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    internal static T[] AllOfType<T>() => Live.Where(o => !o.destroyed).OfType<T>().ToArray();

    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Cloner.Clone(original, null, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Cloner.Clone(original, parent, position, rotation);
    public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null);


    internal Object ShallowCopy() => (Object)MemberwiseClone();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        so.name = type.Name;
        Engine.Send(so, "Awake");
        Engine.Send(so, "OnEnable");
        return so;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;
    // True for prefabs and other assets built by the host (stubs/Bundles): no messages, not in the scene.
    internal bool asset;
    internal bool IsAsset => transform.Root.gameObject.asset;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        var t = new Transform { gameObjectRef = this };
        components.Add(t);
        transform = t;
    }
    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var c in components) AddComponent(c);
    }

    /// <summary>Stand-in only: a prefab or other asset GameObject, as a bundle holds it (outside the scene).</summary>
    public static GameObject CreateAsset(string name) => new GameObject(name) { asset = true };

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    // Roots moved into a scene (SceneManager.MoveGameObjectToScene) hold it; the rest are in the active scene.
    internal Scene? sceneRef;
    public Scene scene => IsAsset ? default : transform.Root.gameObject.sceneRef ?? Scene.Active;
    public GameObject gameObject => this;

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool before = activeInHierarchy;
        active = value;
        Engine.ActivationChanged(this, before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>
    /// Components named by RequireComponent are not added here, whereas Unity's AddComponent adds
    /// them as well.
    /// </summary>
    public Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) return transform;
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObjectRef = this;
        c.name = name;
        components.Add(c);
        Engine.Added(c);
        return c;
    }

    public T GetComponent<T>() => transform.GetComponent<T>();
    public Component GetComponent(Type type) => transform.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
    public T[] GetComponents<T>() => transform.GetComponents<T>();
    public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

    /// <summary>
    /// Matches the whole name exactly, so a name containing '/' is not read as a hierarchy path as
    /// Unity's GameObject.Find reads it.
    /// </summary>
    public static GameObject Find(string name) => FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == name);
    public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
    /// <summary>
    /// A tag that no object carries gives an empty array in this stub, whereas Unity throws when
    /// the tag is not defined in its tag list.
    /// </summary>
    public static GameObject[] FindGameObjectsWithTag(string tag) =>
        FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.tag == tag).ToArray();
}

public class Component : Object
{
    [NonSerialized] internal GameObject gameObjectRef;
    public GameObject gameObject => gameObjectRef;
    public Transform transform => gameObjectRef?.transform;
    /// <summary>A component's name is its GameObject's.</summary>
    public override string name
    {
        get => gameObjectRef != null ? gameObjectRef.name : base.name;
        set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; }
    }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public bool CompareTag(string tag) => gameObject.tag == tag;

    static bool Matches<T>(Component c, bool includeInactive) =>
        c is T && !c.destroyed && (includeInactive || c.gameObject.activeInHierarchy);

    public T GetComponent<T>() { foreach (var c in gameObject.components) if (c is T t && !c.destroyed) return t; return default; }
    public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => gameObject.components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var list = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (Matches<T>(c, true)) list.Add((T)(object)c);
            foreach (var child in t.children.ToArray()) Walk(child);
        }
        Walk(transform);
        return list.ToArray();
    }
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (var t = transform; t != null; t = t.parent)
            foreach (var c in t.gameObject.components)
                if (Matches<T>(c, includeInactive)) return (T)(object)c;
        return default;
    }
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
}

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform parentRef;
    internal readonly List<Transform> children = new List<Transform>();
    Vector3 localPos;
    Quaternion localRot = Quaternion.identity;
    Vector3 localScl = Vector3.one;

    internal Transform Root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
    public Transform root => Root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public Transform parent { get => parentRef; set => SetParent(value, true); }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentRef) return;
        Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
        bool wasActive = gameObject.activeInHierarchy;
        parentRef?.children.Remove(this);
        parentRef = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            var ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        Engine.ActivationChanged(gameObject, wasActive);
    }
    static float Div(float a, float b) => b != 0f ? a / b : a;

    public Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value; }
    public Vector3 localScale { get => localScl; set => localScl = value; }
    public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

    public Matrix4x4 localToWorldMatrix =>
        parentRef != null ? parentRef.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl) : Matrix4x4.TRS(localPos, localRot, localScl);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => parentRef != null ? parentRef.TransformPoint(localPos) : localPos;
        set => localPos = parentRef != null ? parentRef.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => parentRef != null ? parentRef.rotation * localRot : localRot;
        set => localRot = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, localScl) : localScl;
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value, Vector3.up); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.LookRotation(Vector3.Cross(right, value), value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, up), up); }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    public Vector3 TransformDirection(Vector3 v) => rotation * v;
    public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;

    public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPos = p; localRot = r; }
    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
    public void LookAt(Transform target) => LookAt(target.position);

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t.parentRef) if (t == p) return true;
        return false;
    }

    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            t = t.children.FirstOrDefault(c => c.name == part && !c.destroyed);
            if (t == null) return null;
        }
        return t;
    }
}

public class Behaviour : Component
{
    internal bool isEnabled = true;
    [NonSerialized] internal bool awoken, started, enabledCalled;
    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            Engine.EnabledChanged(this);
        }
    }
    public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal MonoBehaviour owner;
    internal bool done;
    internal object waiting;
    internal float waitUntil;
}

public class YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
public class CustomYieldInstruction : IEnumerator
{
    public virtual bool keepWaiting => false;
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
public sealed class WaitForSecondsRealtime : CustomYieldInstruction
{
    readonly float until;
    public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
    public override bool keepWaiting => Time.realtimeSinceStartup < until;
}
public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> predicate;
    public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    public override bool keepWaiting => !predicate();
}
public sealed class WaitWhile : CustomYieldInstruction
{
    readonly Func<bool> predicate;
    public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
    public override bool keepWaiting => predicate();
}

public class MonoBehaviour : Behaviour
{
    internal readonly List<Coroutine> coroutines = new List<Coroutine>();

    /// <summary>
    /// Refuses a disabled behaviour as well as one on an inactive object, silently returning a
    /// coroutine already marked done. Unity starts coroutines on a disabled behaviour of an active
    /// object and logs an error for an inactive object.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var co = new Coroutine { owner = this };
        co.stack.Push(routine);
        if (!isActiveAndEnabled) { co.done = true; return co; }
        coroutines.Add(co);
        Engine.Advance(co);
        return co;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
    public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; } = 0.02f;
    /// <summary>
    /// Fixed at 0.02 and read-only here, whereas Unity lets scripts set it.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    /// <summary>
    /// Unscaled time and real time are the same game clock here, which advances only by the lengths
    /// passed to Step. Unity's realtimeSinceStartup follows the wall clock, so
    /// WaitForSecondsRealtime also waits on game time in this stub.
    /// </summary>
    public static float unscaledTime => time;
    public static float unscaledDeltaTime => deltaTime;
    public static float realtimeSinceStartup => time;
    /// <summary>
    /// Stored but never read by the frame loop, so deltaTime and time are not scaled by it as they
    /// are in Unity.
    /// </summary>
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }

    /// <summary>Stand-in only: runs one frame of the given length (messages, coroutines, physics triggers, destroys).</summary>
    public static void Step(float seconds) => Engine.Frame(seconds);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.Error.WriteLine(message);
    public static void LogException(Exception e) => Console.Error.WriteLine(e);
}

// The engine's side: message dispatch, the frame loop, coroutines and deferred destruction.
internal static class Engine
{
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
    static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
    /// <summary>Exceptions thrown by messages and coroutines, as Unity's console would show them.</summary>
    internal static readonly List<Exception> Errors = new List<Exception>();

    static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }

    internal static bool Send(Object target, string name)
    {
        var m = Find(target.GetType(), name);
        if (m == null) return false;
        try
        {
            var r = m.Invoke(target, null);
            if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
        }
        catch (TargetInvocationException e) { Report(e.InnerException); }
        return true;
    }

    internal static void Send(Object target, string name, object arg)
    {
        for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
        {
            var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, new[] { arg.GetType().BaseType == typeof(Collider) ? typeof(Collider) : arg.GetType() }, null);
            if (m == null) continue;
            try { m.Invoke(target, new[] { arg }); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
            return;
        }
    }

    internal static void Report(Exception e)
    {
        Errors.Add(e);
        Console.Error.WriteLine($"[Exception] {e}");
    }

    static bool Live(GameObject go) => go != null && !go.IsAsset && go.activeInHierarchy;

    internal static void Added(Component c)
    {
        if (!Live(c.gameObject)) return;
        if (c is Behaviour b) Wake(b);
    }

    static void Wake(Behaviour b)
    {
        if (b.destroyed) return;
        if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
        if (b.enabled && !b.enabledCalled && b.isActiveAndEnabled) { b.enabledCalled = true; Send(b, "OnEnable"); }
    }

    static void Sleep(Behaviour b)
    {
        if (!b.enabledCalled) return;
        b.enabledCalled = false;
        if (b is MonoBehaviour mb) mb.StopAllCoroutines();
        Send(b, "OnDisable");
    }

    internal static void EnabledChanged(Behaviour b)
    {
        if (!Live(b.gameObject)) return;
        if (b.enabled) Wake(b); else Sleep(b);
    }

    internal static void ActivationChanged(GameObject go, bool wasActive)
    {
        if (go.IsAsset) return;
        bool now = go.activeInHierarchy;
        if (now == wasActive) return;
        foreach (var b in Behaviours(go.transform)) if (now) Wake(b); else Sleep(b);
    }

    static IEnumerable<Behaviour> Behaviours(Transform root)
    {
        foreach (var c in root.gameObject.components.ToArray()) if (c is Behaviour b) yield return b;
        foreach (var child in root.children.ToArray())
            if (child.gameObject.activeSelf)
                foreach (var b in Behaviours(child)) yield return b;
    }

    internal static void QueueDestroy(Object obj, float delay = 0f) => pendingDestroy.Add((obj, Time.time + delay));

    internal static void DestroyNow(Object obj)
    {
        if (obj.destroyed) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
            foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
            go.transform.parentRef?.children.Remove(go.transform);
            go.transform.destroyed = true;
            Object.Live.Remove(go.transform);
        }
        else if (obj is Transform t) { DestroyNow(t.gameObject); return; }
        else if (obj is Behaviour b)
        {
            if (Live(b.gameObject) || b.enabledCalled) Sleep(b);
            if (b.awoken) Send(b, "OnDestroy");
        }
        else if (obj is ScriptableObject so) Send(so, "OnDestroy");
        obj.destroyed = true;
        Object.Live.Remove(obj);
        Physics.Forget(obj);
    }

    static IEnumerable<Behaviour> SceneBehaviours() =>
        Object.Live.ToArray().OfType<Behaviour>().Where(b => !b.destroyed && b.enabled && b.awoken && Live(b.gameObject));

    /// <summary>
    /// FixedUpdate is never sent, whereas Unity calls it at fixedDeltaTime intervals.
    /// </summary>
    internal static void Frame(float dt)
    {
        MainThreadContext.Install();
        Time.deltaTime = dt;
        Time.time += dt;
        Time.frameCount++;
        foreach (var b in SceneBehaviours().ToArray())
        {
            if (!b.isActiveAndEnabled || b.started) continue;
            b.started = true;
            Send(b, "Start");
        }
        foreach (var b in SceneBehaviours().ToArray()) if (b.isActiveAndEnabled && b.started) Send(b, "Update");
        MainThreadContext.RunPosted();
        RunCoroutines(false);
        foreach (var b in SceneBehaviours().ToArray()) if (b.isActiveAndEnabled && b.started) Send(b, "LateUpdate");
        Physics.UpdateTriggers();
        RunCoroutines(true);
        foreach (var (obj, at) in pendingDestroy.ToArray())
        {
            if (at > Time.time + 1E-4f) continue;
            pendingDestroy.Remove((obj, at));
            DestroyNow(obj);
        }
    }

    static void RunCoroutines(bool endOfFrame)
    {
        foreach (var mb in Object.Live.ToArray().OfType<MonoBehaviour>())
            foreach (var co in mb.coroutines.ToArray())
            {
                if (co.done) continue;
                bool eof = co.waiting is WaitForEndOfFrame;
                if (eof != endOfFrame) continue;
                if (co.waiting is WaitForSeconds && Time.time + 1E-4f < co.waitUntil) continue;
                if (co.waiting is Coroutine inner && !inner.done) continue;
                if (co.waiting is CustomYieldInstruction cy && cy.keepWaiting) continue;
                Advance(co);
            }
    }

    // Runs a coroutine until its next yield.
    internal static void Advance(Coroutine co)
    {
        co.waiting = null;
        while (!co.done && co.stack.Count > 0)
        {
            var top = co.stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Report(e); more = false; co.stack.Clear(); }
            if (!more)
            {
                if (co.stack.Count > 0) co.stack.Pop();
                continue;
            }
            var y = top.Current;
            if (y is IEnumerator nested && y is not CustomYieldInstruction) { co.stack.Push(nested); continue; }
            co.waiting = y;
            if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
            return;
        }
        co.done = true;
        co.owner.coroutines.Remove(co);
    }
}

/// <summary>Unity's UnitySynchronizationContext: code awaited on the main thread resumes there, in the frame loop
/// after Update. Stand-in only: a frame waits (up to a few seconds) for async methods started on this context to
/// post their continuations, so background work started in one frame resumes in that frame.</summary>
internal sealed class MainThreadContext : SynchronizationContext
{
    static readonly MainThreadContext instance = new MainThreadContext();
    readonly Queue<(SendOrPostCallback callback, object state)> posted = new Queue<(SendOrPostCallback, object)>();
    int outstanding;

    internal static void Install()
    {
        if (Current != instance) SetSynchronizationContext(instance);
    }

    public override void Post(SendOrPostCallback d, object state)
    {
        lock (posted) { posted.Enqueue((d, state)); Monitor.PulseAll(posted); }
    }

    public override void Send(SendOrPostCallback d, object state) => d(state);
    public override void OperationStarted() => Interlocked.Increment(ref outstanding);
    public override void OperationCompleted() { Interlocked.Decrement(ref outstanding); lock (posted) Monitor.PulseAll(posted); }

    internal static void RunPosted()
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            (SendOrPostCallback callback, object state) next;
            lock (instance.posted)
            {
                while (instance.posted.Count == 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (Volatile.Read(ref instance.outstanding) <= 0 || left <= TimeSpan.Zero) return;
                    Monitor.Wait(instance.posted, left);
                }
                next = instance.posted.Dequeue();
            }
            try { next.callback(next.state); }
            catch (Exception e) { Engine.Report(e); }
        }
    }
}
