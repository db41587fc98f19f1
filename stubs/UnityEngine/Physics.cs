// Stand-in for UnityEngine's PhysicsModule: queries answer from the enabled colliders in the scene (box, sphere,
// capsule; a mesh or terrain collider by its bounds), honouring layer masks and trigger rules; trigger colliders
// send OnTriggerEnter/Exit when they start and stop overlapping another collider, and OnTriggerStay each frame while
// they overlap. No simulation runs.
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

public struct RaycastHit
{
    internal Collider hitCollider;
    public Collider collider => hitCollider;
    public Transform transform => hitCollider != null ? hitCollider.transform : null;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal bool Active => enabled && !destroyed && gameObject.activeInHierarchy && !gameObject.IsAsset;

    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public Vector3 ClosestPoint(Vector3 p) => Closest(p);
    internal virtual Vector3 Closest(Vector3 p)
    {
        var b = bounds;
        return new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
    }

    // Ray against this collider's shape (by default its world bounds).
    internal virtual bool Ray(Vector3 origin, Vector3 dir, out float dist, out Vector3 normal) =>
        Physics.RayBox(origin, dir, bounds.min, bounds.max, out dist, out normal);

    internal static Bounds BoundsOf(Transform t, Vector3 center, Vector3 size)
    {
        var m = t.localToWorldMatrix;
        var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
        var e = size * 0.5f;
        for (int i = 0; i < 8; i++)
            b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return b;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => BoundsOf(transform, center, size);
    internal override Vector3 Closest(Vector3 p)
    {
        var l = transform.InverseTransformPoint(p) - center;
        var e = size * 0.5f;
        return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z)));
    }
    internal override bool Ray(Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
    {
        var w2l = transform.worldToLocalMatrix;
        var e = size * 0.5f;
        bool hit = Physics.RayBox(w2l.MultiplyPoint3x4(origin), w2l.MultiplyVector(dir), center - e, center + e, out dist, out var n);
        normal = transform.TransformDirection(n).normalized;
        return hit;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
    internal override Vector3 Closest(Vector3 p)
    {
        var c = transform.TransformPoint(center);
        var d = p - c;
        return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
    }
    internal override bool Ray(Vector3 origin, Vector3 dir, out float dist, out Vector3 normal) =>
        Physics.RaySphere(origin, dir, transform.TransformPoint(center), WorldRadius, out dist, out normal);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
    /// <summary>
    /// Scales by the larger of the |x| and |z| lossy scale for every direction; Unity uses the two
    /// axes across the direction, so the two agree only for direction 1.
    /// </summary>
    internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)); } }
    void Ends(out Vector3 a, out Vector3 b)
    {
        float half = Mathf.Max(0f, height * 0.5f - radius);
        a = transform.TransformPoint(center + Axis * half);
        b = transform.TransformPoint(center - Axis * half);
    }
    public override Bounds bounds
    {
        get
        {
            Ends(out var a, out var b);
            var r = Vector3.one * WorldRadius;
            var bb = new Bounds(a, r * 2f);
            bb.Encapsulate(new Bounds(b, r * 2f));
            return bb;
        }
    }
    internal override Vector3 Closest(Vector3 p)
    {
        Ends(out var a, out var b);
        var c = Physics.ClosestOnSegment(a, b, p);
        var d = p - c;
        return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
    }
    /// <summary>
    /// Nine spheres spaced from one end centre to the other stand in for the capsule, and the
    /// nearest hit is kept; Unity tests the exact capsule.
    /// </summary>
    internal override bool Ray(Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
    {
        Ends(out var a, out var b);
        dist = float.MaxValue; normal = Vector3.zero;
        bool any = false;
        for (int i = 0; i <= 8; i++)
            if (Physics.RaySphere(origin, dir, Vector3.Lerp(a, b, i / 8f), WorldRadius, out var d, out var n) && d < dist)
            { dist = d; normal = n; any = true; }
        return any;
    }
}

public class MeshCollider : Collider
{
    /// <summary>Stand-in only: the local bounds the mesh would have.</summary>
    public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
    /// <summary>
    /// Queries and triggers see only this local box; Unity's MeshCollider tests the mesh's
    /// triangles.
    /// </summary>
    public override Bounds bounds => BoundsOf(transform, localBounds.center, localBounds.size);
}

public class TerrainCollider : MeshCollider { }

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public float mass { get; set; } = 1f;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 worldCenterOfMass => transform.position;
    /// <summary>
    /// Changes velocity at once; Unity applies AddForce at the next physics step.
    /// </summary>
    public void AddForce(Vector3 f, ForceMode m) => velocity += m switch
    {
        ForceMode.Impulse => f / mass,
        ForceMode.VelocityChange => f,
        ForceMode.Force => f * (Time.fixedDeltaTime / mass),
        _ => f * Time.fixedDeltaTime,
    };
    /// <summary>
    /// The position is ignored, so no torque results, unlike Unity.
    /// </summary>
    public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode m) => AddForce(f, m);
    /// <summary>
    /// Only Impulse divides by mass, and all other modes scale by fixedDeltaTime; Unity uses the
    /// inertia tensor and adds VelocityChange unscaled.
    /// </summary>
    public void AddTorque(Vector3 t, ForceMode m) => angularVelocity += m == ForceMode.Impulse ? t / mass : t * Time.fixedDeltaTime;
    public void WakeUp() { }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;
    public static bool queriesHitTriggers = true;
    static readonly HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

    static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
        Object.Live.ToArray().OfType<Collider>().Where(c => c.Active && (layerMask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

    /// <summary>
    /// A ray starting inside a shape hits it at distance 0 here; Unity does not detect colliders
    /// that contain the ray origin.
    /// </summary>
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var dir = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (var c in Candidates(layerMask, q))
            if (c.Ray(origin, dir, out var d, out var n) && d <= maxDistance)
                hits.Add(new RaycastHit { hitCollider = c, distance = d, point = origin + dir * d, normal = n });
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, q);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
        Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int n = Math.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
    {
        int n = 0;
        foreach (var c in Candidates(layerMask, q))
        {
            if (n >= results.Length) break;
            if ((c.Closest(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
        }
        return n;
    }

    public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
    {
        int n = 0;
        foreach (var c in Candidates(layerMask, q))
        {
            if (n >= results.Length) break;
            // Samples nine points from p0 to p1, so a thin collider lying between samples can be
            // missed; Unity tests the whole segment.
            for (int i = 0; i <= 8; i++)
            {
                var s = Vector3.Lerp(p0, p1, i / 8f);
                if ((c.Closest(s) - s).sqrMagnitude <= radius * radius) { results[n++] = c; break; }
            }
        }
        return n;
    }

    internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        float l = ab.sqrMagnitude;
        return l < 1E-8f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }

    internal static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float dist, out Vector3 normal)
    {
        float tmin = 0f, tmax = float.MaxValue;
        normal = Vector3.zero;
        float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, ll = { lo.x, lo.y, lo.z }, hh = { hi.x, hi.y, hi.z };
        int axis = -1; float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(dd[i]) < 1E-9f)
            {
                if (oo[i] < ll[i] || oo[i] > hh[i]) { dist = 0; return false; }
                continue;
            }
            float t1 = (ll[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
            float s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
            tmax = Math.Min(tmax, t2);
            if (tmin > tmax) { dist = 0; return false; }
        }
        dist = tmin * d.magnitude;
        if (axis >= 0) normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
        return true;
    }

    internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float dist, out Vector3 normal)
    {
        var oc = o - c;
        float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
        dist = 0; normal = Vector3.zero;
        if (cc > 0f && b > 0f || disc < 0f) return false;
        dist = Math.Max(0f, -b - Mathf.Sqrt(disc));
        normal = (o + d * dist - c).normalized;
        return true;
    }

    // Trigger colliders against every other collider, by overlapping bounds.
    internal static void UpdateTriggers()
    {
        // Pairs come from overlapping world bounds, with no Rigidbody needed; Unity tests the real
        // shapes and needs a Rigidbody on one of the two colliders.
        var all = Object.Live.ToArray().OfType<Collider>().Where(c => c.Active).Select(c => (collider: c, bounds: c.bounds)).ToList();
        var now = new HashSet<(Collider, Collider)>();
        foreach (var t in all.Where(c => c.collider.isTrigger))
            foreach (var o in all)
                if (o.collider != t.collider && t.bounds.Intersects(o.bounds) && !o.collider.transform.IsChildOf(t.collider.transform)) now.Add((t.collider, o.collider));
        foreach (var pair in now.Where(p => !touching.Contains(p)).ToList()) Notify(pair, "OnTriggerEnter");
        foreach (var pair in touching.Where(p => !now.Contains(p)).ToList()) Notify(pair, "OnTriggerExit");
        foreach (var pair in now) Notify(pair, "OnTriggerStay");
        touching.Clear();
        touching.UnionWith(now);
    }

    static void Notify((Collider trigger, Collider other) pair, string message)
    {
        Send(pair.trigger.gameObject, message, pair.other);
        if (!pair.other.isTrigger) Send(pair.other.gameObject, message, pair.trigger);
    }

    static void Send(GameObject go, string message, Collider arg)
    {
        if (go == null || go.destroyed) return;
        // Disabled behaviours are skipped; Unity also sends trigger messages to disabled
        // MonoBehaviours.
        foreach (var b in go.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Engine.Send(b, message, arg);
    }

    internal static void Forget(Object obj)
    {
        if (obj is Collider c) touching.RemoveWhere(p => p.trigger == c || p.other == c);
    }
}
