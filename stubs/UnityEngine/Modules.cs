// Stand-in for smaller UnityEngine modules: scenes (the active one and those the host creates), UnityEvents,
// navigation (every point is walkable; an agent moves straight toward its destination at its speed each frame),
// constraints, audio mixer, UI and TextMeshPro, and the editor's serialization attributes.
using System.Linq;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Imitates several small Unity modules: a fixed active scene plus created scenes that moved
    /// roots report, UnityEvents that call editor-wired listeners by reflection before runtime
    /// listeners, straight-line navigation, a constraint that averages its source positions in
    /// LateUpdate, and mixer, UI and text types that only store values.
    /// </summary>
    public struct Scene
    {
        /// <summary>
        /// The active scene is always this one fixed, valid scene, whereas Unity reports the scene
        /// that is actually loaded.
        /// </summary>
        internal static Scene Active = new Scene { name = "SampleSceneRelay", valid = true };
        internal bool valid;
        public string name { get; internal set; }
        public bool IsValid() => valid;
    }

    /// <summary>Scenes the host loads beside the active one (a moon's level scene): roots moved there report it.</summary>
    public static class SceneManager
    {
        public static Scene GetActiveScene() => Scene.Active;
        public static Scene CreateScene(string sceneName) => new Scene { name = sceneName, valid = true };
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneRef = scene;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>A listener set in the editor: the target object and the name of the method to call on it.</summary>
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        public int GetPersistentEventCount() => persistentCalls.Count;
        public Object GetPersistentTarget(int index) => persistentCalls[index].target;
        public string GetPersistentMethodName(int index) => persistentCalls[index].methodName;
        public UnityEventCallState GetPersistentListenerState(int index) => persistentCalls[index].callState;
        /// <summary>Stand-in only: wires a listener the way the editor does on a prefab.</summary>
        public void AddPersistentListener(Object target, string methodName) =>
            persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        protected void InvokePersistent(object[] args)
        {
            foreach (var call in persistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || call.target == null) continue;
                var m = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == call.methodName && x.GetParameters().Length <= args.Length);
                m?.Invoke(call.target, args.Take(m.GetParameters().Length).ToArray());
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => (listeners ??= new List<UnityAction>()).Add(call);
        public void RemoveListener(UnityAction call) => listeners?.Remove(call);
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            if (listeners != null) foreach (var l in listeners.ToArray()) l();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => (listeners ??= new List<UnityAction<T0>>()).Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners?.Remove(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            if (listeners != null) foreach (var l in listeners.ToArray()) l(arg0);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
        public float distance;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// Always succeeds and hands back the input point itself, with distance 0, whatever
        /// maxDistance or areaMask is, whereas Unity returns false when no navmesh lies within
        /// maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 destination;
        bool hasDestination;
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isStopped { get; set; }
        public bool pathPending => false;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public int areaMask { get; set; } = -1;
        public Vector3 velocity { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 destinationPoint => destination;
        public float remainingDistance => hasDestination ? Vector3.Distance(transform.position, destination) : 0f;
        public bool SetDestination(Vector3 target) { destination = target; hasDestination = true; return isOnNavMesh; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; hasDestination = false; return true; }
        public void ResetPath() => hasDestination = false;

        /// <summary>
        /// Moves in a straight line toward the destination and ignores acceleration, angularSpeed
        /// and obstacles, whereas Unity's agent follows a computed navmesh path.
        /// </summary>
        void Update()
        {
            if (!hasDestination || isStopped || !updatePosition) { velocity = Vector3.zero; return; }
            var to = destination - transform.position;
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 0.01f)) { velocity = Vector3.zero; return; }
            float step = Mathf.Min(speed * Time.deltaTime, dist);
            velocity = to / dist * speed;
            transform.position += to / dist * step;
            var flat = new Vector3(to.x, 0f, to.z);
            if (updateRotation && flat.sqrMagnitude > 1E-6f) transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshModifierVolume : MonoBehaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    /// <summary>Moves its object to the weighted average of its sources each frame, plus the offset.</summary>
    public class PositionConstraint : Behaviour
    {
        public List<ConstraintSource> sources = new List<ConstraintSource>();
        public bool constraintActive = true;
        public Vector3 translationOffset;
        public int sourceCount => sources.Count;
        public ConstraintSource GetSource(int i) => sources[i];
        public void SetSource(int i, ConstraintSource s) => sources[i] = s;
        public int AddSource(ConstraintSource s) { sources.Add(s); return sources.Count - 1; }

        void LateUpdate()
        {
            if (!constraintActive) return;
            Vector3 sum = Vector3.zero; float w = 0f;
            foreach (var s in sources)
            {
                if (s.sourceTransform == null || s.weight <= 0f) continue;
                sum += s.sourceTransform.position * s.weight; w += s.weight;
            }
            if (w > 0f) transform.position = sum / w + translationOffset;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        /// <summary>
        /// Stores any name and always returns true, whereas Unity returns false when the mixer has
        /// no exposed parameter of that name.
        /// </summary>
        public bool SetFloat(string n, float v) { floats[n] = v; return true; }
        public bool GetFloat(string n, out float v) => floats.TryGetValue(n, out v);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
