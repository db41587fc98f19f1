// Stand-in for Unity Netcode for GameObjects: one host and no remote client. StartHost makes this peer server
// and client (LocalClientId 0); Spawn gives an id, registers the object and calls OnNetworkSpawn; Despawn calls
// OnNetworkDespawn and destroys unless told not to; NetworkVariable and NetworkList raise their change events.
// An [Rpc] method's body runs here only where this peer is among its targets, as NGO's generated code decides:
// StartHost puts a Harmony prefix on each such method that skips the body for NotMe, NotServer, and NotOwner
// when this peer owns the object (Owner when it doesn't).
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    static Harmony rpcHarmony;
    internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
    internal static ulong nextId = 1;

    public static NetworkManager Singleton { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsHost => IsServer && IsClient;
    public bool IsClient { get; private set; }
    public bool IsListening { get; private set; }
    public ulong LocalClientId => 0;
    /// <summary>
    /// Both times here are Unity's Time.time, so server and local time are always equal and never
    /// rounded to ticks. In NGO they are tick-based network times counted from the start of the
    /// session, and on a client local time runs ahead of server time.
    /// </summary>
    public NetworkTime ServerTime => new NetworkTime(Time.time);
    public NetworkTime LocalTime => ServerTime;

    void Awake() { if (Singleton == null) Singleton = this; }
    void OnDestroy() { if (Singleton == this) Singleton = null; }

    public bool StartHost()
    {
        Singleton = this;
        PatchRpcs();
        IsServer = IsClient = IsListening = true;
        return true;
    }

    public void Shutdown()
    {
        foreach (var no in Spawned.Values.ToArray()) if (no != null) no.Despawn(true);
        Spawned.Clear();
        IsServer = IsClient = IsListening = false;
    }

    static void PatchRpcs()
    {
        if (rpcHarmony != null) return;
        rpcHarmony = new Harmony("stubs.netcode.rpc");
        var prefix = new HarmonyMethod(typeof(NetworkManager).GetMethod(nameof(RpcPrefix), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (!typeof(NetworkBehaviour).IsAssignableFrom(t)) continue;
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(typeof(RpcAttribute)) && !m.IsAbstract && !m.ContainsGenericParameters)
                        rpcHarmony.Patch(m, prefix: prefix);
            }
        }
    }

    /// <summary>
    /// RequireOwnership is not read, so a non-owner's call still runs. In NGO such an Rpc is
    /// refused, with a logged error, when the caller does not own the object.
    /// </summary>
    static bool RpcPrefix(object __instance, MethodBase __originalMethod)
    {
        var target = __originalMethod.GetCustomAttribute<RpcAttribute>().Target;
        bool owner = __instance is NetworkBehaviour nb && nb.IsOwner;
        // Authority and NotAuthority fall to the default and run the body. In NGO's client-server
        // mode they act as Server and NotServer, so a host would skip the body for NotAuthority.
        return target switch
        {
            SendTo.NotMe or SendTo.NotServer => false,
            SendTo.NotOwner => !owner,
            SendTo.Owner => owner,
            _ => true,
        };
    }
}

public struct NetworkTime
{
    readonly double time;
    public NetworkTime(double time) { this.time = time; }
    public double Time => time;
    public float TimeAsFloat => (float)time;
}

public class NetworkObject : MonoBehaviour
{
    [field: NonSerialized] public bool IsSpawned { get; private set; }
    [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
    [field: NonSerialized] public ulong OwnerClientId { get; private set; }
    public bool IsOwner => OwnerClientId == NetworkManager.Singleton?.LocalClientId;
    [NonSerialized] bool destroyWithScene;

    IEnumerable<NetworkBehaviour> Behaviours() =>
        GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>(true) == this);

    public void Spawn(bool destroyWithScene = false)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
        if (IsSpawned) throw new SpawnStateException("Object is already spawned");
        this.destroyWithScene = destroyWithScene;
        NetworkObjectId = NetworkManager.nextId++;
        IsSpawned = true;
        NetworkManager.Spawned[NetworkObjectId] = this;
        foreach (var b in Behaviours().ToArray()) b.InternalSpawn();
    }

    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
    {
        OwnerClientId = clientId;
        Spawn(destroyWithScene);
    }

    /// <summary>
    /// This only sets the owner id: there is no server or spawn check and no ownership callback.
    /// NGO throws when a client calls it or the object is not spawned, and it notifies the
    /// behaviours that lost and gained ownership.
    /// </summary>
    public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

    /// <summary>
    /// There is no server check here, so any caller can despawn. NGO throws NotServerException when
    /// a client calls Despawn.
    /// </summary>
    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
        Unspawn();
        if (destroy) Destroy(gameObject);
    }

    void Unspawn()
    {
        if (!IsSpawned) return;
        IsSpawned = false;
        NetworkManager.Spawned.Remove(NetworkObjectId);
        foreach (var b in Behaviours().ToArray()) b.InternalDespawn();
    }

    void OnDestroy() => Unspawn();
}

public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

public abstract class NetworkBehaviour : MonoBehaviour
{
    [NonSerialized] bool spawned;
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
    public virtual void OnDestroy() { }

    internal void InternalSpawn() { spawned = true; OnNetworkSpawn(); }
    internal void InternalDespawn() { if (!spawned) return; spawned = false; OnNetworkDespawn(); }
}

public enum SendTo { Owner, NotOwner, Server, NotServer, NotMe, Me, Everyone, ClientsAndHost, Authority, NotAuthority }

[AttributeUsage(AttributeTargets.Method)]
public class RpcAttribute : Attribute
{
    public SendTo Target { get; }
    public bool RequireOwnership;
    public RpcAttribute(SendTo target) { Target = target; }
}

public enum NetworkVariableReadPermission { Everyone, Owner }
public enum NetworkVariableWritePermission { Server, Owner }

public abstract class NetworkVariableBase { }

public class NetworkVariable<T> : NetworkVariableBase
{
    public delegate void OnValueChangedDelegate(T previousValue, T newValue);
    public OnValueChangedDelegate OnValueChanged;
    T value;
    public NetworkVariable(T value = default(T), NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) { this.value = value; }

    public virtual T Value
    {
        get => value;
        // The read and write permissions given to the constructor are dropped, so every write is
        // accepted. In NGO a peer without write permission is refused, for example a non-owner
        // writing a variable with Owner write permission.
        set
        {
            if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
            var previous = this.value;
            this.value = value;
            OnValueChanged?.Invoke(previous, value);
        }
    }
}

public struct NetworkListEvent<T>
{
    public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
    public EventType Type;
    public T Value;
    public T PreviousValue;
    public int Index;
}

public class NetworkList<T> : NetworkVariableBase, IEnumerable<T>
{
    public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
    public event OnListChangedDelegate OnListChanged;
    readonly List<T> list = new List<T>();

    public NetworkList() { }
    public int Count => list.Count;

    public T this[int index]
    {
        get => list[index];
        set
        {
            var previous = list[index];
            list[index] = value;
            Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
        }
    }

    public void Add(T item) { list.Add(item); Raise(NetworkListEvent<T>.EventType.Add, item, list.Count - 1); }
    public void Insert(int index, T item) { list.Insert(index, item); Raise(NetworkListEvent<T>.EventType.Insert, item, index); }
    public bool Remove(T item)
    {
        int i = list.IndexOf(item);
        if (i < 0) return false;
        list.RemoveAt(i);
        Raise(NetworkListEvent<T>.EventType.Remove, item, i);
        return true;
    }
    public void RemoveAt(int index) { var v = list[index]; list.RemoveAt(index); Raise(NetworkListEvent<T>.EventType.RemoveAt, v, index); }
    public void Clear() { list.Clear(); Raise(NetworkListEvent<T>.EventType.Clear, default, 0); }
    public bool Contains(T item) => list.Contains(item);
    public int IndexOf(T item) => list.IndexOf(item);
    public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

    void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default) =>
        OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index, PreviousValue = previous });
}

public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
{
    public ulong NetworkObjectId { get; private set; }
    public NetworkObjectReference(NetworkObject o)
    {
        if (o == null) throw new ArgumentNullException(nameof(o));
        if (!o.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
        NetworkObjectId = o.NetworkObjectId;
    }
    public NetworkObjectReference(GameObject g) : this(g.GetComponent<NetworkObject>()) { }
    public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
    public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
    /// <summary>
    /// The networkManager argument is ignored, and the one shared spawn table is searched. NGO
    /// looks the id up in the given manager, or in NetworkManager.Singleton when the argument is
    /// null.
    /// </summary>
    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        networkObject = NetworkManager.Spawned.TryGetValue(NetworkObjectId, out var o) && o != null ? o : null;
        return networkObject != null;
    }
    public bool Equals(NetworkObjectReference o) => NetworkObjectId == o.NetworkObjectId;
    public override bool Equals(object o) => o is NetworkObjectReference r && Equals(r);
    public override int GetHashCode() => NetworkObjectId.GetHashCode();
}

public interface IReaderWriter
{
    bool IsReader { get; }
    bool IsWriter { get; }
}

/// <summary>One host: values are serialized into and out of themselves unchanged.</summary>
public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
{
    public void SerializeValue(ref float v) { }
    public void SerializeValue(ref int v) { }
    public void SerializeValue(ref Vector3 v) { }
}

public interface INetworkSerializable
{
    void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
}
