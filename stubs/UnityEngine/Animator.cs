// Stand-in for UnityEngine's AnimationModule: the Animator keeps parameters, triggers and the current state of
// each layer. No clip runs; where a clip would fire an animation event, the host registers it on a state or a
// trigger (AddEvent) and the Animator calls that method on its GameObject's behaviours as the frames pass. The
// events belong to the clips, which live in the controller: every copy of the Animator shares them.
using System.Linq;

namespace UnityEngine;

public class Animator : Behaviour
{
    class Timeline { public string key; public float time; }
    internal class AnimEvent { public float time; public string function; public object parameter; }

    readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
    readonly HashSet<int> triggers = new HashSet<int>();
    Dictionary<string, List<AnimEvent>> events => (runtimeAnimatorController ??= new RuntimeAnimatorController()).events;
    readonly List<Timeline> running = new List<Timeline>();
    /// <summary>Stand-in only: layer names, and the states each layer holds.</summary>
    public readonly List<string> layers = new List<string> { "Base Layer" };
    public readonly Dictionary<int, HashSet<int>> states = new Dictionary<int, HashSet<int>>();
    /// <summary>Stand-in only: the state each layer last entered.</summary>
    public readonly Dictionary<int, int> currentState = new Dictionary<int, int>();
    /// <summary>Stand-in only: every trigger set, in order.</summary>
    public readonly List<int> triggerLog = new List<int>();

    public float speed { get; set; } = 1f;
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public int layerCount => layers.Count;
    public string GetLayerName(int layerIndex) => layerIndex >= 0 && layerIndex < layers.Count ? layers[layerIndex] : null;
    public static int StringToHash(string name) => name == null ? 0 : unchecked(name.Aggregate(17, (h, c) => h * 31 + c));

    /// <summary>Stand-in only: declares a state on a layer.</summary>
    public void AddState(string name, int layer = 0)
    {
        if (!states.TryGetValue(layer, out var set)) states[layer] = set = new HashSet<int>();
        set.Add(StringToHash(name));
    }

    /// <summary>Stand-in only: an animation event at a time (seconds) into a state or after a trigger.</summary>
    public void AddEvent(string stateOrTrigger, float time, string function, object parameter = null)
    {
        int key = StringToHash(stateOrTrigger);
        if (!events.TryGetValue(key.ToString(), out var list)) events[key.ToString()] = list = new List<AnimEvent>();
        list.Add(new AnimEvent { time = time, function = function, parameter = parameter });
    }

    public bool HasState(int layer, int hash) => states.TryGetValue(layer, out var set) && set.Contains(hash);
    public bool GetBool(string n) => GetBool(StringToHash(n));
    public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
    public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
    public void SetBool(int id, bool v) => parameters[id] = v;
    public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
    public void SetFloat(int id, float v) => parameters[id] = v;
    public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
    public void SetInteger(int id, int v) => parameters[id] = v;
    public void SetTrigger(int id) { triggers.Add(id); triggerLog.Add(id); Begin(id); }
    public void SetTrigger(string n) => SetTrigger(StringToHash(n));
    public void ResetTrigger(int id) => triggers.Remove(id);
    public bool IsTriggerSet(int id) => triggers.Contains(id);

    public void Play(int stateNameHash, int layer, float normalizedTime) => Enter(stateNameHash, layer);
    public void Play(string stateName, int layer = 0) => Enter(StringToHash(stateName), layer);
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Enter(stateHashName, 0);
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => Enter(stateHashName, layer);

    void Enter(int hash, int layer)
    {
        currentState[layer] = hash;
        Begin(hash);
    }

    void Begin(int key)
    {
        if (!events.ContainsKey(key.ToString())) return;
        running.RemoveAll(t => t.key == key.ToString());
        running.Add(new Timeline { key = key.ToString(), time = 0f });
        Fire(running[running.Count - 1], 0f);
    }

    void Fire(Timeline t, float dt)
    {
        float from = t.time, to = t.time + dt;
        t.time = to;
        foreach (var e in events[t.key])
        {
            if (!(e.time >= from && e.time <= to) || (dt > 0f && e.time == from)) continue;
            foreach (var mb in GetComponents<MonoBehaviour>())
                if (e.parameter == null) Engine.Send(mb, e.function);
                else Engine.Send(mb, e.function, e.parameter);
        }
    }

    public void Update(float dt)
    {
        foreach (var t in running.ToArray())
        {
            Fire(t, dt * speed);
            if (t.time > events[t.key].Max(e => e.time)) running.Remove(t);
        }
    }

    void Update() { if (isActiveAndEnabled) Update(Time.deltaTime); }
}

public class RuntimeAnimatorController : Object
{
    /// <summary>Stand-in only: the clips' animation events, by state or trigger.</summary>
    internal readonly Dictionary<string, List<Animator.AnimEvent>> events = new Dictionary<string, List<Animator.AnimEvent>>();
}
