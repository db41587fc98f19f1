/*
 * Tests whether a world-space line segment passes through an oriented, optionally padded box taken
 * from a BoxCollider. When it does, the box gives a horizontal direction that steers the segment
 * away. FromCollider snapshots the transform once, so later checks read only these stored values
 * and never the collider itself. IntersectsSegment moves both endpoints into the box's local space
 * and runs a slab clip per axis. TryGetSegmentDiversion uses that test before computing a
 * direction.
 */
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.RustLightning;

internal readonly struct RustLightningExclusionBox
{
    /// <summary>
    /// Inverse of position, rotation and lossy scale, so collider.center and half of collider.size
    /// can be compared directly in the collider's local units.
    /// </summary>
    private readonly Matrix4x4 worldToLocal;
    private readonly Vector3 center;
    private readonly Vector3 extents;
    /// <summary>
    /// Local distance covered by one world unit on each axis, used to turn world padding into local
    /// padding. With a lossy scale of 2 on x, 1 world unit of padding adds 0.5 to the local x
    /// extent.
    /// </summary>
    private readonly Vector3 localPaddingPerWorldUnit;
    /// <summary>
    /// World position of the collider centre, used only to aim the diversion direction.
    /// </summary>
    private readonly Vector3 worldCenter;

    private RustLightningExclusionBox(
        Matrix4x4 worldToLocal,
        Vector3 center,
        Vector3 extents,
        Vector3 localPaddingPerWorldUnit,
        Vector3 worldCenter)
    {
        this.worldToLocal = worldToLocal;
        this.center = center;
        this.extents = extents;
        this.localPaddingPerWorldUnit = localPaddingPerWorldUnit;
        this.worldCenter = worldCenter;
    }

    public static RustLightningExclusionBox FromCollider(BoxCollider collider)
    {
        Transform transform = collider.transform;
        Vector3 lossyScale = transform.lossyScale;
        // Negative scales are treated by magnitude, and each axis is clamped to 0.0001 so a zero
        // scale cannot divide by zero.
        Vector3 localPadding = new Vector3(
            1f / Mathf.Max(Mathf.Abs(lossyScale.x), 0.0001f),
            1f / Mathf.Max(Mathf.Abs(lossyScale.y), 0.0001f),
            1f / Mathf.Max(Mathf.Abs(lossyScale.z), 0.0001f));

        return new RustLightningExclusionBox(
            Matrix4x4.TRS(transform.position, transform.rotation, lossyScale).inverse,
            collider.center,
            collider.size * 0.5f,
            localPadding,
            transform.TransformPoint(collider.center));
    }

    /// <summary>
    /// Returns false with a zero direction when the segment misses the box. On a hit, it projects
    /// the box centre onto the segment, clamped to the endpoints, and returns the unit horizontal
    /// vector from the centre to that closest point. Example: centre (0,5,0), segment
    /// (1,0,0)→(1,10,0) gives projection 0.5, closest point (1,5,0) and direction +x.
    /// </summary>
    public bool TryGetSegmentDiversion(
        Vector3 worldStart,
        Vector3 worldEnd,
        float worldPadding,
        out Vector3 direction)
    {
        if (!IntersectsSegment(worldStart, worldEnd, worldPadding))
        {
            direction = default;
            return false;
        }

        Vector3 segment = worldEnd - worldStart;
        float segmentLengthSquared = segment.sqrMagnitude;
        // A segment of almost zero length uses its start point as the closest point.
        float projection = segmentLengthSquared <= 1e-06f
            ? 0f
            : Mathf.Clamp01(Vector3.Dot(worldCenter - worldStart, segment) / segmentLengthSquared);
        Vector3 closestPoint = worldStart + segment * projection;
        Vector3 horizontal = closestPoint - worldCenter;
        direction = new Vector3(horizontal.x, 0f, horizontal.z);
        // The closest point lies straight above or below the centre, so there is no horizontal
        // offset. In that case the direction becomes perpendicular to the segment, or world right
        // if the segment is also vertical.
        if (direction.sqrMagnitude <= 1e-06f)
        {
            direction = Vector3.Cross(Vector3.up, segment);
            if (direction.sqrMagnitude <= 1e-06f)
            {
                direction = Vector3.right;
            }
        }

        direction.Normalize();
        return true;
    }

    public bool IntersectsSegment(Vector3 worldStart, Vector3 worldEnd, float worldPadding)
    {
        Vector3 localStart = worldToLocal.MultiplyPoint3x4(worldStart);
        Vector3 localEnd = worldToLocal.MultiplyPoint3x4(worldEnd);
        // Negative padding is clamped to zero, so the box can only grow.
        Vector3 paddedExtents = extents + localPaddingPerWorldUnit * Mathf.Max(worldPadding, 0f);
        Vector3 min = center - paddedExtents;
        Vector3 max = center + paddedExtents;
        // The endpoint containment checks can answer true before any slab clipping is done.
        return ContainsLocal(localStart, min, max)
            || ContainsLocal(localEnd, min, max)
            || IntersectsLocalSegment(localStart, localEnd, min, max);
    }

    private static bool ContainsLocal(Vector3 point, Vector3 min, Vector3 max)
    {
        return point.x >= min.x && point.x <= max.x
            && point.y >= min.y && point.y <= max.y
            && point.z >= min.z && point.z <= max.z;
    }

    /// <summary>
    /// Slab clipping over the parametric range 0..1: each axis narrows the entry and exit
    /// fractions, and the segment hits the box only if an overlap remains after all three axes.
    /// </summary>
    private static bool IntersectsLocalSegment(Vector3 start, Vector3 end, Vector3 min, Vector3 max)
    {
        Vector3 direction = end - start;
        float enter = 0f;
        float exit = 1f;
        return ClipSegmentAxis(start.x, direction.x, min.x, max.x, ref enter, ref exit)
            && ClipSegmentAxis(start.y, direction.y, min.y, max.y, ref enter, ref exit)
            && ClipSegmentAxis(start.z, direction.z, min.z, max.z, ref enter, ref exit);
    }

    private static bool ClipSegmentAxis(
        float start,
        float direction,
        float min,
        float max,
        ref float enter,
        ref float exit)
    {
        // A segment parallel to this axis cannot change its coordinate here, so it passes only if
        // that coordinate already lies inside the slab.
        if (Mathf.Abs(direction) <= 1e-06f)
        {
            return start >= min && start <= max;
        }

        // Example: start −2, direction 4, slab −1..1 gives 0.25 and 0.75, so the segment is inside
        // this slab from a quarter to three quarters of its length.
        float inverseDirection = 1f / direction;
        float first = (min - start) * inverseDirection;
        float second = (max - start) * inverseDirection;
        if (first > second)
        {
            float swap = second;
            second = first;
            first = swap;
        }

        enter = Mathf.Max(enter, first);
        exit = Mathf.Min(exit, second);
        return enter <= exit;
    }
}
