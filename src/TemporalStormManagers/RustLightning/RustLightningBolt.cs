/*
 * Builds a procedural lightning bolt and draws it as a tube mesh that grows along its length. The
 * static GenerateData runs the nested generator from a seed. The generator lays out a randomly
 * turning main path from the local origin and steers its segments away from exclusion boxes. It
 * then adds branches refined by midpoint displacement, which may spawn smaller continuation
 * branches recursively. ApplyGeneratedData copies that data into the component, and Initialise
 * must already have created the mesh. Each SetControlledProgress change then rebuilds the mesh so
 * the main path and branches appear up to the requested fraction, while colours go through a
 * MaterialPropertyBlock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

using Object = UnityEngine.Object;

namespace TemporalStormWeather.TemporalStormManagers.RustLightning;

/// <summary>
/// Both components are required so that the GetComponent calls in Initialise find them.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class RustLightningBolt : MonoBehaviour
{
    /// <summary>
    /// The largest midpoint offset in the first refinement generation, as a fraction of the branch
    /// length. For example, a branch 10 long may bend by up to 0.5 to either side.
    /// </summary>
    private const float branchMiddlePointDisplacement = 0.05f;
    /// <summary>
    /// Each later generation multiplies the offset by this factor, so a length of 10 gives limits
    /// of 0.5, 0.2665 and about 0.142 over three generations.
    /// </summary>
    private const float branchDisplacementDecreaseMultiplierByGeneration = 0.533f;
    /// <summary>
    /// The shader property IDs are looked up once and written by ApplyMaterialProperties on every
    /// update.
    /// </summary>
    private static readonly int rustBaseColorPropertyId = Shader.PropertyToID("_RustLightningBaseColor");
    private static readonly int rustEmissionColorPropertyId = Shader.PropertyToID("_RustLightningEmissionColor");
    private static readonly int rustEmissionIntensityPropertyId = Shader.PropertyToID("_RustLightningEmissionIntensity");
    private static readonly int rustAlphaMultiplierPropertyId = Shader.PropertyToID("_RustLightningAlphaMultiplier");
    private static readonly int rustEdgeSoftnessPropertyId = Shader.PropertyToID("_RustLightningEdgeSoftness");
    /// <summary>
    /// Created in Initialise and reused for every bolt this component shows; DestroyMesh sets it
    /// back to null.
    /// </summary>
    internal Mesh mesh;
    internal MeshFilter meshFilter;
    internal MeshRenderer meshRenderer;
    internal MaterialPropertyBlock materialPropertyBlock;
    /// <summary>
    /// Null means no bolt is applied, and the progress, material and rebuild methods then return
    /// early.
    /// </summary>
    internal RustLightningBoltSettings settings;
    /// <summary>
    /// Main path points, in order from the origin to the tip.
    /// </summary>
    private readonly List<LightningPointData> lightningPoints = [];
    /// <summary>
    /// Each branch names a slice of branchPoints by start index and count, so all branches share
    /// one flat list.
    /// </summary>
    private readonly List<LightningBranchData> lightningBranches = [];
    private readonly List<LightningPointData> branchPoints = [];
    /// <summary>
    /// Mesh buffers are cleared and refilled on every rebuild instead of being reallocated.
    /// </summary>
    private readonly List<Vector3> vertices = [];
    private readonly List<Vector2> uvs = [];
    private readonly List<Color> colors = [];
    private readonly List<int> triangles = [];
    /// <summary>
    /// -1 means no progress has been applied yet. This keeps a first call with 0 from being taken
    /// as unchanged and skipped.
    /// </summary>
    internal float controlledVisibilityProgress = -1f;
    /// <summary>
    /// Remembers the caller's wish separately, because the renderer is only switched on while the
    /// mesh actually has vertices.
    /// </summary>
    internal bool requestedMeshVisibility = true;

    /// <summary>
    /// Must run before ApplyGeneratedData, ClearGeneratedData or SetMeshVisible, because they use
    /// the mesh, renderer and property block set here.
    /// </summary>
    internal void Initialise()
    {
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        materialPropertyBlock = new MaterialPropertyBlock();
        mesh = new Mesh
        {
            name = "RustLightningTubeMesh",
            hideFlags = HideFlags.None
        };
        // The mesh is rewritten on every progress change, so it is marked for frequent updates.
        mesh.MarkDynamic();
        meshFilter.sharedMesh = mesh;
    }

    /// <summary>
    /// Touches no instance state: the result depends only on the seed, settings, position and boxes
    /// passed in.
    /// </summary>
    internal static RustLightningBoltGeneratedData GenerateData(
        int seed,
        RustLightningBoltSettings boltSettings,
        Vector3 worldPosition,
        RustLightningExclusionBox[] exclusionBoxes)
    {
        return new RustLightningBoltGenerator(seed, boltSettings, worldPosition, exclusionBoxes).Generate();
    }

    /// <summary>
    /// Loads a generated bolt and leaves it hidden at zero progress.
    /// </summary>
    internal void ApplyGeneratedData(Vector3 worldPosition, RustLightningBoltSettings boltSettings, RustLightningBoltGeneratedData generatedData)
    {
        settings = boltSettings;
        // Generated positions are relative to the bolt, and the generator adds worldPosition only
        // for exclusion tests. Moving the transform here therefore puts the mesh at that place in
        // the world.
        transform.position = worldPosition;
        // The reset makes the SetControlledProgress(0) call below always rebuild, which clears any
        // mesh left from the previous bolt.
        controlledVisibilityProgress = -1f;
        lightningPoints.Clear();
        lightningBranches.Clear();
        branchPoints.Clear();
        lightningPoints.AddRange(generatedData.LightningPoints);
        lightningBranches.AddRange(generatedData.LightningBranches);
        branchPoints.AddRange(generatedData.BranchPoints);
        mesh.Clear();
        // Without a material in the settings, the renderer keeps whichever material it already
        // had.
        if (settings.LightningMaterial != null)
            meshRenderer.sharedMaterial = settings.LightningMaterial;

        SetControlledProgress(0f);
    }

    /// <summary>
    /// With settings set to null, later progress and material calls do nothing until the next
    /// ApplyGeneratedData.
    /// </summary>
    internal void ClearGeneratedData()
    {
        controlledVisibilityProgress = -1f;
        settings = null;
        lightningPoints.Clear();
        lightningBranches.Clear();
        branchPoints.Clear();
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
        triangles.Clear();
        mesh.Clear();
        SetMeshVisible(false);
    }

    /// <summary>
    /// The renderer is on only when visibility is requested and the mesh is non-empty. For example,
    /// a request of true at progress 0 still leaves it off.
    /// </summary>
    internal void SetMeshVisible(bool visible)
    {
        requestedMeshVisibility = visible;
        if (meshRenderer != null)
            meshRenderer.enabled = visible && mesh.vertexCount > 0;
    }

    /// <summary>
    /// Progress runs from 0 to 1 as the fraction of the main path drawn; branches join in according
    /// to their own StartVisibility.
    /// </summary>
    internal void SetControlledProgress(float visibilityProgress)
    {
        if (settings == null)
            return;

        visibilityProgress = Clamp01(visibilityProgress);
        // When progress is unchanged the rebuild is skipped, but the material values and
        // visibility are still reapplied.
        if (Mathf.Approximately(controlledVisibilityProgress, visibilityProgress))
        {
            // The fade is all or nothing: any progress above 0 gives full alpha, and 0 gives none.
            ApplyMaterialProperties(visibilityProgress > 0f ? 1f : 0f);
            SetMeshVisible(requestedMeshVisibility);
            return;
        }

        controlledVisibilityProgress = visibilityProgress;
        float controlledFade = visibilityProgress > 0f ? 1f : 0f;
        ApplyMaterialProperties(controlledFade);
        BuildTubeMesh(visibilityProgress, controlledFade);
    }

    /// <summary>
    /// Writes the new values into the settings object and pushes them to the property block without
    /// rebuilding. Vertex colours built from BaseColor change only at the next rebuild.
    /// </summary>
    internal void UpdateMaterialSettings(Color baseColor, Color emissionColor, float emissionIntensity, float edgeSoftness, float alpha)
    {
        if (settings == null)
            return;

        settings.BaseColor = baseColor;
        settings.EmissionColor = emissionColor;
        settings.EmissionIntensity = emissionIntensity;
        settings.EdgeSoftness = edgeSoftness;
        settings.Alpha = alpha;
        ApplyMaterialProperties(controlledVisibilityProgress > 0f ? 1f : 0f);
    }

    /// <summary>
    /// Destroy releases the mesh at the end of the frame, and the field is cleared so the destroyed
    /// object is not used again.
    /// </summary>
    internal void DestroyMesh()
    {
        if (mesh != null)
        {
            Destroy(mesh);
            mesh = null;
        }
    }

    /// <summary>
    /// Rebuilds all geometry from scratch: the main tube first, then each branch that has started,
    /// appended into the shared buffers.
    /// </summary>
    private void BuildTubeMesh(float visibilityProgress, float fade)
    {
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
        triangles.Clear();
        if (settings == null)
            return;

        // The number of vertices around each ring is kept between 3 and 32; 3 gives a triangular
        // cross-section.
        int segmentResolution = Mathf.Clamp(settings.SegmentResolution, 3, 32);
        // At zero progress the buffers stay empty, so the mesh is cleared and the renderer is
        // turned off.
        if (visibilityProgress > 0f)
        {
            // The main path uses its whole point list, full width and full alpha, and its tip is
            // not tapered.
            AddTubeMesh(
                lightningPoints,
                0,
                lightningPoints.Count,
                Clamp01(visibilityProgress),
                fade,
                segmentResolution,
                1f,
                1f,
                false);

            for (int i = 0; i < lightningBranches.Count; i++)
            {
                LightningBranchData branch = lightningBranches[i];
                // A branch starts appearing BranchVisibilityLead before the main path reaches its
                // mount. For example, StartVisibility 0.5 with lead 0.1 starts at 0.4, and at
                // progress 0.7 InverseLerp gives 0.5, so half the branch shows. The branch is
                // complete only at progress 1.
                float branchStartProgress = Mathf.Max(0f, branch.StartVisibility - Mathf.Max(settings.BranchVisibilityLead, 0f));
                float branchVisibility = Mathf.InverseLerp(branchStartProgress, 1f, visibilityProgress);
                // InverseLerp clamps to 0 before the start point, so branches that have not
                // started are skipped.
                if (branchVisibility <= 0f)
                    continue;

                AddTubeMesh(
                    branchPoints,
                    branch.StartIndex,
                    branch.PointCount,
                    Clamp01(branchVisibility),
                    fade,
                    segmentResolution,
                    branch.WidthMultiplier,
                    branch.AlphaMultiplier,
                    true);
            }
        }

        mesh.Clear();
        if (vertices.Count == 0 || triangles.Count == 0)
        {
            // The empty mesh keeps the renderer off; the requested visibility stands for the next
            // rebuild.
            SetMeshVisible(requestedMeshVisibility);
            return;
        }

        // 16-bit indices can address only 65535 vertices, so larger meshes switch to 32-bit
        // indices.
        mesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colors);
        // Bounds are not calculated here because RecalculateBounds runs once after all the data is
        // set.
        mesh.SetTriangles(triangles, 0, false);
        mesh.RecalculateBounds();
        SetMeshVisible(requestedMeshVisibility);
    }

    /// <summary>
    /// Appends one tube over points[startIndex .. startIndex+pointCount), drawn up to the fraction
    /// progress of its segments. vertexOffset lets several tubes share the same buffers.
    /// </summary>
    private void AddTubeMesh(
        List<LightningPointData> points,
        int startIndex,
        int pointCount,
        float progress,
        float fade,
        int segmentResolution,
        float widthMultiplier,
        float alphaMultiplier,
        bool taperEnd)
    {
        int segmentCount = pointCount - 1;
        if (settings == null || segmentCount <= 0)
            return;

        // Example: 5 points make 4 segments. Progress 0.6 gives 2.4, so there are 2 full segments
        // and a partial 0.4. That makes 4 rings: three real points and one interpolated 40% of the
        // way along the third segment.
        float scaledProgress = progress * segmentCount;
        int fullSegments = Mathf.Clamp(Mathf.FloorToInt(scaledProgress), 0, segmentCount);
        float partialSegment = Clamp01(scaledProgress - fullSegments);
        int visiblePointCount = fullSegments + 1;
        if (fullSegments < segmentCount && partialSegment > 0f)
            visiblePointCount += 1;

        // With one ring there is nothing to join; for example, progress 0 gives 0 full segments
        // and no partial one.
        if (visiblePointCount < 2)
            return;

        int vertexOffset = vertices.Count;
        // A tiny minimum width stops the rings from collapsing into a single point.
        float width = Mathf.Max(settings.Width * widthMultiplier, 0.0001f);
        Color tubeColor = settings.BaseColor;
        // Vertex alpha holds fade times the branch multiplier, while the material alpha separately
        // applies settings.Alpha times fade.
        tubeColor.a = fade * alphaMultiplier;

        for (int pointIndex = 0; pointIndex < visiblePointCount; pointIndex++)
        {
            LightningPointData pointData;
            if (pointIndex < pointCount)
            {
                pointData = points[startIndex + pointIndex];
            }
            else
            {
                pointData = points[startIndex + pointCount - 1];
            }

            // The last ring of a partly drawn tube sits between two points, and its axes are
            // blended and renormalized so the ring stays circular.
            if (pointIndex == visiblePointCount - 1 && fullSegments < segmentCount && partialSegment > 0f)
            {
                LightningPointData from = points[startIndex + fullSegments];
                LightningPointData to = points[startIndex + fullSegments + 1];
                pointData = new LightningPointData
                {
                    Position = Vector3.Lerp(from.Position, to.Position, partialSegment),
                    ForwardAxis = Normalize(Vector3.Lerp(from.ForwardAxis, to.ForwardAxis, partialSegment)),
                    RightAxis = Normalize(Vector3.Lerp(from.RightAxis, to.RightAxis, partialSegment)),
                    UpAxis = Normalize(Vector3.Lerp(from.UpAxis, to.UpAxis, partialSegment)),
                    SupportsNextGenerations = from.SupportsNextGenerations || to.SupportsNextGenerations
                };
            }

            // V runs from 0 to 1 over the visible part only, so it stretches as the tube grows.
            float uvY = pointIndex / Mathf.Max(visiblePointCount - 1f, 1f);
            // Branches end in a point because their final ring has zero width.
            float currentWidth = taperEnd && pointIndex == visiblePointCount - 1 ? 0f : width;
            for (int segment = 0; segment < segmentResolution; segment++)
            {
                // The ring vertices are spaced evenly around Position, in the plane of the point's
                // RightAxis and UpAxis.
                float angle = Mathf.PI * 2f * ((float)segment / segmentResolution);
                Vector3 radialOffset = pointData.RightAxis * (Mathf.Cos(angle) * currentWidth)
                    + pointData.UpAxis * (Mathf.Sin(angle) * currentWidth);
                vertices.Add(pointData.Position + radialOffset);
                // U carries the alpha multiplier rather than a coordinate around the ring.
                uvs.Add(new Vector2(alphaMultiplier, uvY));
                colors.Add(tubeColor);
            }

            // The first ring has no earlier ring to connect to.
            if (pointIndex == 0)
                continue;

            // Rings are stored one after another, each segmentResolution vertices long, from this
            // tube's vertexOffset.
            int previousRingStart = vertexOffset + (pointIndex - 1) * segmentResolution;
            int currentRingStart = vertexOffset + pointIndex * segmentResolution;
            for (int segment = 0; segment < segmentResolution; segment++)
            {
                // The last segment wraps around to close the ring; with 8 segments, segment 7
                // joins segment 0.
                int nextSegment = (segment + 1) % segmentResolution;
                int previousCurrent = previousRingStart + segment;
                int previousNext = previousRingStart + nextSegment;
                int currentCurrent = currentRingStart + segment;
                int currentNext = currentRingStart + nextSegment;
                // Each quad between two rings becomes two triangles, and their winding order
                // decides which side faces outward.
                triangles.Add(previousCurrent);
                triangles.Add(currentNext);
                triangles.Add(currentCurrent);
                triangles.Add(previousCurrent);
                triangles.Add(previousNext);
                triangles.Add(currentNext);
            }
        }
    }

    /// <summary>
    /// The property block gives each renderer its own values on a shared material. It is read first
    /// so that properties set elsewhere are kept.
    /// </summary>
    private void ApplyMaterialProperties(float fade)
    {
        if (settings == null)
            return;

        meshRenderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetColor(rustBaseColorPropertyId, settings.BaseColor);
        materialPropertyBlock.SetColor(rustEmissionColorPropertyId, settings.EmissionColor);
        materialPropertyBlock.SetFloat(rustEmissionIntensityPropertyId, settings.EmissionIntensity);
        materialPropertyBlock.SetFloat(rustAlphaMultiplierPropertyId, settings.Alpha * fade);
        materialPropertyBlock.SetFloat(rustEdgeSoftnessPropertyId, settings.EdgeSoftness);
        meshRenderer.SetPropertyBlock(materialPropertyBlock);
    }

    /// <summary>
    /// Returns right and up axes perpendicular to forward, with right kept horizontal. For a
    /// near-vertical forward the cross product with up vanishes, so a fixed axis is used instead.
    /// For example, forward (0,1,0) gives right (1,0,0) and up (0,0,-1).
    /// </summary>
    private static (Vector3, Vector3) CreateOrthogonalAxes(Vector3 forwardAxis)
    {
        Vector3 rightAxis = Mathf.Approximately(Mathf.Abs(forwardAxis.y), 1f)
            ? (forwardAxis.y > 0f ? Vector3.right : Vector3.left)
            : Vector3.Cross(Vector3.up, forwardAxis).normalized;
        Vector3 upAxis = Vector3.Cross(forwardAxis, rightAxis);
        return (rightAxis, upAxis);
    }

    /// <summary>
    /// Generates one bolt: the constructor lays out the coarse main path, and Generate turns it
    /// into points and branches.
    /// </summary>
    private class RustLightningBoltGenerator
    {
        private readonly RustLightningBoltSettings settings;
        /// <summary>
        /// Branches draw their randomness by hashing this seed, apart from the System.Random
        /// sequence the constructor uses for the main path.
        /// </summary>
        private readonly int branchLayoutSeed;
        private readonly Vector3 worldPosition;
        private readonly RustLightningExclusionBox[] exclusionBoxes;
        private readonly List<LightningPointData> lightningPoints = [];
        /// <summary>
        /// These two are not readonly because GenerateLightningShape swaps them through ref
        /// parameters.
        /// </summary>
        private List<LightningPointData> branchScratchPoints = [];
        private List<LightningPointData> branchScratchBuffer = [];
        private readonly List<LightningBranchData> lightningBranches = [];
        private readonly List<LightningPointData> branchPoints = [];
        private readonly Vector3[] basePathPoints = [];

        public RustLightningBoltGenerator(int seed, RustLightningBoltSettings settings, Vector3 worldPosition, RustLightningExclusionBox[] exclusionBoxes)
        {
            this.settings = settings;
            this.worldPosition = worldPosition;
            this.exclusionBoxes = exclusionBoxes;
            branchLayoutSeed = seed + 1442695041;
            var random = new System.Random(seed);
            // The path has stackCount segments and stackCount+1 points; the first point stays at
            // the zero vector.
            int stackCount = Mathf.Max(settings.StackedSegmentCount, 1);
            basePathPoints = new Vector3[stackCount + 1];
            // Each segment turns away from the previous direction, so the path's bends add up as
            // it climbs from straight up.
            Vector3 currentDirection = Vector3.up;
            // The bounds are swapped if given in reverse order and kept at least 0.01.
            float minHeight = Mathf.Max(Mathf.Min(settings.MinHeight, settings.MaxHeight), 0.01f);
            float maxHeight = Mathf.Max(Mathf.Max(settings.MinHeight, settings.MaxHeight), 0.01f);
            float minAngle = settings.TargetAngleMin < settings.TargetAngleMax ? settings.TargetAngleMin : settings.TargetAngleMax;
            float maxAngle = settings.TargetAngleMin < settings.TargetAngleMax ? settings.TargetAngleMax : settings.TargetAngleMin;
            for (int i = 1; i < basePathPoints.Length; i++)
            {
                float angle = TemporalStormWeather.Utils.Utility.RandomRange(random, minAngle, maxAngle);
                float azimuth = (float)random.NextDouble() * Mathf.PI * 2f;
                (Vector3 right, Vector3 up) = CreateOrthogonalAxes(currentDirection);
                // Rotating about a random axis perpendicular to the current direction tilts it by
                // the chosen angle toward a random side.
                Vector3 rotationAxis = Normalize(right * Mathf.Cos(azimuth) + up * Mathf.Sin(azimuth));
                currentDirection = Normalize(Quaternion.AngleAxis(angle, rotationAxis) * currentDirection);
                float length = TemporalStormWeather.Utils.Utility.RandomRange(random, minHeight, maxHeight);
                Vector3 startPoint = basePathPoints[i - 1];
                Vector3 endPoint = startPoint + currentDirection * length;
                // Up to 8 attempts steer the segment out of the exclusion boxes, testing in world
                // space because the points are local. After the last attempt the endpoint is kept
                // even if it still touches a box.
                for (int adjustment = 0; adjustment < 8 && exclusionBoxes.Length > 0; adjustment++)
                {
                    Vector3 combinedDiversion = Vector3.zero;
                    int contactCount = 0;
                    for (int exclusionIndex = 0; exclusionIndex < exclusionBoxes.Length; exclusionIndex++)
                    {
                        if (!exclusionBoxes[exclusionIndex].TryGetSegmentDiversion(
                                worldPosition + startPoint,
                                worldPosition + endPoint,
                                settings.Width,
                                out Vector3 diversionNormal))
                        {
                            continue;
                        }

                        combinedDiversion += diversionNormal;
                        contactCount++;
                    }

                    if (contactCount == 0)
                        break;

                    // The new direction keeps a little of the old one, weights the diversion more
                    // on each try (0.8, 1.05, 1.3 ...) and adds a slight upward pull. The segment
                    // length stays the same.
                    currentDirection = Normalize(currentDirection * 0.35f + Normalize(combinedDiversion) * (0.8f + adjustment * 0.25f) + Vector3.up * 0.2f);
                    endPoint = startPoint + currentDirection * length;
                }

                basePathPoints[i] = endPoint;
            }
        }

        public RustLightningBoltGeneratedData Generate()
        {
            lightningPoints.Clear();
            if (basePathPoints.Length >= 2)
            {
                if (lightningPoints.Capacity < basePathPoints.Length)
                    lightningPoints.Capacity = basePathPoints.Length;

                // Interior points face along the line between their neighbours, and the two ends
                // use their single segment. For points p0, p1 and p2, p1 faces along normalize(p2
                // - p0).
                for (int i = 0; i < basePathPoints.Length; i++)
                {
                    Vector3 forwardAxis = i > 0
                        ? (i < basePathPoints.Length - 1
                            ? Normalize(basePathPoints[i + 1] - basePathPoints[i - 1])
                            : Normalize(basePathPoints[^1] - basePathPoints[^2]))
                        : Normalize(basePathPoints[1] - basePathPoints[0]);

                    (Vector3 rightAxis, Vector3 upAxis) = CreateOrthogonalAxes(forwardAxis);
                    lightningPoints.Add(new LightningPointData
                    {
                        Position = basePathPoints[i],
                        ForwardAxis = forwardAxis,
                        RightAxis = rightAxis,
                        UpAxis = upAxis,
                        SupportsNextGenerations = true,
                    });
                }
            }

            // Branches mount on lightningPoints, so that list must be filled first.
            GenerateBranches();
            // ToArray copies the lists, so the returned data shares no list with the generator.
            return new RustLightningBoltGeneratedData(lightningPoints.ToArray(), lightningBranches.ToArray(), branchPoints.ToArray());
        }

        /// <summary>
        /// Each generation inserts a midpoint between every neighbouring pair, so n points become
        /// 2n-1; two points over 3 generations become 3, 5, then 9. The final swap leaves the
        /// result in points, and the caller's two fields trade lists each generation.
        /// </summary>
        private void GenerateLightningShape(ref List<LightningPointData> points, ref List<LightningPointData> buffer, int generations, float displacementHeight, int seedOffset)
        {
            for (int currentGeneration = 1; currentGeneration <= generations; currentGeneration++)
            {
                // The offset shrinks geometrically with each generation, so fine detail bends less
                // than coarse shape.
                float generationOffset = displacementHeight * branchMiddlePointDisplacement * Mathf.Pow(branchDisplacementDecreaseMultiplierByGeneration, currentGeneration - 1);
                buffer.Clear();
                int requiredCapacity = (points.Count * 2) - 1;
                if (buffer.Capacity < requiredCapacity)
                    buffer.Capacity = requiredCapacity;

                for (int i = 0; i < points.Count - 1; i++)
                {
                    LightningPointData currentPoint = points[i];
                    LightningPointData nextPoint = points[i + 1];
                    Vector3 midpoint = Vector3.Lerp(currentPoint.Position, nextPoint.Position, 0.5f);
                    bool midpointSupportsBranches = currentPoint.SupportsNextGenerations || nextPoint.SupportsNextGenerations;
                    LightningPointData midpointData = new()
                    {
                        Position = midpoint,
                        ForwardAxis = currentPoint.ForwardAxis,
                        RightAxis = currentPoint.RightAxis,
                        UpAxis = currentPoint.UpAxis,
                        SupportsNextGenerations = midpointSupportsBranches,
                    };

                    // DisplaceMidPoint also re-aims currentPoint through its ref parameter before
                    // currentPoint is added to the buffer.
                    if (midpointSupportsBranches)
                        DisplaceMidPoint(ref currentPoint, nextPoint, ref midpointData, generationOffset, i, currentGeneration, seedOffset);

                    buffer.Add(currentPoint);
                    buffer.Add(midpointData);
                }

                // The last point is never moved; only midpoints are displaced.
                buffer.Add(points[^1]);
                (buffer, points) = (points, buffer);
            }
        }

        private void GenerateBranches()
        {
            lightningBranches.Clear();
            branchPoints.Clear();
            // At least 3 points are needed so a mount can be chosen that is neither end.
            if (settings.BranchCount <= 0 || lightningPoints.Count < 3)
                return;

            // Generations are capped at 6, which turns a two-point branch into at most 65 points.
            int maxGenerations = Mathf.Clamp(settings.BranchGenerations, 0, 6);
            float minHeight = Mathf.Max(Mathf.Min(settings.MinHeight, settings.MaxHeight), 0.01f);
            float maxHeight = Mathf.Max(Mathf.Max(settings.MinHeight, settings.MaxHeight), 0.01f);
            float widthMultiplier = Mathf.Max(settings.BranchWidthMultiplier, 0.01f);
            float alphaMultiplier = Clamp01(settings.BranchAlphaMultiplier);
            for (int i = 0; i < settings.BranchCount; i++)
            {
                int seed = branchLayoutSeed + i * 668265263;
                // Example: with 9 points and a hash of 0.5, the mount is 1 + floor(0.5*7) = 4. The
                // clamp catches a hash of exactly 1, which would give 8.
                int mountIndex = 1 + Mathf.FloorToInt(Hash01(seed) * (lightningPoints.Count - 2));
                mountIndex = Mathf.Clamp(mountIndex, 1, lightningPoints.Count - 2);
                LightningPointData mountPoint = lightningPoints[mountIndex];
                // The parent direction comes from the coarse base path segment under the mount.
                // For example, mount 4 of 9 points over 3 base points is halfway along, which
                // picks segment floor(0.5*2) = 1.
                Vector3 parentDirection = Vector3.up;
                if (basePathPoints.Length >= 2 && lightningPoints.Count >= 2)
                {
                    float alongMainRod = mountIndex / Mathf.Max(lightningPoints.Count - 1f, 1f);
                    int pathSegmentIndex = Mathf.Clamp(Mathf.FloorToInt(alongMainRod * (basePathPoints.Length - 1)), 0, basePathPoints.Length - 2);
                    parentDirection = Normalize(basePathPoints[pathSegmentIndex + 1] - basePathPoints[pathSegmentIndex]);
                }

                // A branch starts to appear when the main path's progress reaches its mount's
                // fraction of the path.
                float startVisibility = mountIndex / Mathf.Max(lightningPoints.Count - 1f, 1f);
                GenerateBranch(mountPoint, parentDirection, startVisibility, 1f, widthMultiplier, alphaMultiplier, 0, seed, maxGenerations, minHeight, maxHeight);
            }
        }

        /// <summary>
        /// Starts each branch as a straight two-point line tilted from parentDirection, refines it,
        /// and retries up to 8 times with new directions while it touches exclusion boxes. The last
        /// attempt is stored, and a smaller continuation may then grow from it.
        /// </summary>
        private void GenerateBranch(LightningPointData spawnPoint, Vector3 parentDirection, float startVisibility, float lengthScale, float widthMultiplier, float alphaMultiplier, int depth, int seed, int branchGenerations, float minHeight, float maxHeight)
        {
            int directionSeed = seed + 374761393;
            float minimumAngle = settings.BranchAngleMin < settings.BranchAngleMax ? settings.BranchAngleMin : settings.BranchAngleMax;
            float maximumAngle = settings.BranchAngleMin < settings.BranchAngleMax ? settings.BranchAngleMax : settings.BranchAngleMin;
            // Every random value here comes from hashing derived seeds, so the same seed always
            // gives the same branch.
            float angle = RandomRange(directionSeed, minimumAngle, maximumAngle);
            float azimuth = Hash01(directionSeed + 1013904223) * Mathf.PI * 2f;
            (Vector3 rightAxis, Vector3 upAxis) = CreateOrthogonalAxes(parentDirection);
            Vector3 rotationAxis = Normalize(rightAxis * Mathf.Cos(azimuth) + upAxis * Mathf.Sin(azimuth));
            Vector3 currentDirection = Normalize(Quaternion.AngleAxis(angle, rotationAxis) * parentDirection);
            // The length is drawn from the same range as main path segments, then scaled by the
            // branch multiplier and by depth.
            float length = RandomRange(seed + 1274126177, minHeight, maxHeight)
                * Mathf.Max(settings.BranchLengthMultiplier, 0.01f)
                * lengthScale;
            float branchWidth = settings.Width * Mathf.Max(widthMultiplier, 0.01f);
            for (int adjustment = 0; adjustment < 8; adjustment++)
            {
                branchScratchPoints.Clear();
                (Vector3 scratchRight, Vector3 scratchUp) = CreateOrthogonalAxes(currentDirection);
                branchScratchPoints.Add(new LightningPointData
                {
                    Position = spawnPoint.Position,
                    ForwardAxis = currentDirection,
                    RightAxis = scratchRight,
                    UpAxis = scratchUp,
                    SupportsNextGenerations = true,
                });
                branchScratchPoints.Add(new LightningPointData
                {
                    Position = spawnPoint.Position + currentDirection * length,
                    ForwardAxis = currentDirection,
                    RightAxis = scratchRight,
                    UpAxis = scratchUp,
                    SupportsNextGenerations = true,
                });
                // Adding adjustment to the seed gives each retry a different displacement pattern.
                GenerateLightningShape(ref branchScratchPoints, ref branchScratchBuffer, branchGenerations, length, seed + adjustment);
                // With no exclusion boxes the first shape is accepted as it is.
                if (exclusionBoxes.Length == 0)
                    break;

                Vector3 combinedDiversion = Vector3.zero;
                int contactCount = 0;
                // Every refined segment is tested against every box, and all contact normals are
                // summed into one diversion.
                int segmentCount = branchScratchPoints.Count - 1;
                for (int pointIndex = 0; pointIndex < segmentCount; pointIndex++)
                {
                    Vector3 segmentStart = worldPosition + branchScratchPoints[pointIndex].Position;
                    Vector3 segmentEnd = worldPosition + branchScratchPoints[pointIndex + 1].Position;
                    for (int exclusionIndex = 0; exclusionIndex < exclusionBoxes.Length; exclusionIndex++)
                    {
                        if (!exclusionBoxes[exclusionIndex].TryGetSegmentDiversion(
                                segmentStart,
                                segmentEnd,
                                branchWidth,
                                out Vector3 diversionNormal))
                        {
                            continue;
                        }

                        combinedDiversion += diversionNormal;
                        contactCount++;
                    }
                }

                if (contactCount == 0)
                    break;

                // Each retry weights the diversion more (0.9, 1.2, 1.5 ...) and adds a slight pull
                // back toward the parent direction.
                currentDirection = Normalize(currentDirection * 0.25f + Normalize(combinedDiversion) * (0.9f + adjustment * 0.3f) + parentDirection * 0.15f);
            }

            // The branch records where its points begin in the shared branchPoints list before
            // they are appended.
            LightningBranchData branch = new()
            {
                StartIndex = branchPoints.Count,
                PointCount = branchScratchPoints.Count,
                StartVisibility = startVisibility,
                WidthMultiplier = widthMultiplier,
                AlphaMultiplier = alphaMultiplier,
            };
            branchPoints.AddRange(branchScratchPoints);
            lightningBranches.Add(branch);

            // Stops at the depth limit. At least 3 points are needed so the continuation can start
            // from a point that is not an end.
            if (depth >= Mathf.Max(settings.BranchContinuationDepth, 0) || branchScratchPoints.Count < 3)
                return;

            // For example, a chance of 0.3 continues when the hash is 0.3 or less, and a chance of
            // 1 or more always continues.
            if (Hash01(seed + 915488749) > settings.BranchContinuationChance)
                return;

            // The continuation starts in the second half of the branch, away from its tip. For
            // example, 9 points give indices 4 to 7.
            int minParentPoint = Mathf.Max(1, branchScratchPoints.Count / 2);
            int maxParentPoint = branchScratchPoints.Count - 2;
            if (minParentPoint > maxParentPoint)
                return;

            int contSeed = seed + 1013904223 + depth * 374761393;
            int parentPointIndex = minParentPoint + Mathf.FloorToInt(Hash01(contSeed) * (maxParentPoint - minParentPoint + 1));
            parentPointIndex = Mathf.Clamp(parentPointIndex, minParentPoint, maxParentPoint);
            LightningPointData continuationSpawn = branchScratchPoints[parentPointIndex];
            // The continuation appears at a point between this branch's start and full progress,
            // in proportion to where it mounts. For example, start 0.5 with index 4 of 9 gives
            // Lerp(0.5, 1, 0.5) = 0.75.
            float continuationVisibility = Mathf.Lerp(startVisibility, 1f, parentPointIndex / Mathf.Max(branchScratchPoints.Count - 1f, 1f));
            // Each level multiplies length, width and alpha by this clamped factor, so with 0.5
            // the second level down is a quarter of the first.
            float continuationScale = Mathf.Clamp(settings.BranchContinuationScale, 0.1f, 1f);
            GenerateBranch(
                continuationSpawn,
                continuationSpawn.ForwardAxis,
                continuationVisibility,
                lengthScale * continuationScale,
                widthMultiplier * continuationScale,
                alphaMultiplier * continuationScale,
                depth + 1,
                contSeed,
                branchGenerations,
                minHeight,
                maxHeight);
        }

        /// <summary>
        /// Moves the midpoint by random amounts within ±generationOffset along its right and up
        /// axes, which it copied from currentPoint. It then aims currentPoint at the moved midpoint
        /// and the midpoint at nextPoint, so the tube's rings follow the bent line. The seed
        /// includes the midpoint's rounded squared distance, so the result also depends on
        /// position.
        /// </summary>
        private void DisplaceMidPoint(ref LightningPointData currentPoint, LightningPointData nextPoint, ref LightningPointData midpoint, float generationOffset, int pointIndex, int currentGeneration, int seedOffset)
        {
            int midpointSeed = seedOffset + pointIndex * 73856093 + currentGeneration * 19349663 + Mathf.RoundToInt(midpoint.Position.sqrMagnitude * 1000f);
            float rightDisplacement = RandomRange(midpointSeed, -generationOffset, generationOffset);
            float upDisplacement = RandomRange(midpointSeed + 83492791, -generationOffset, generationOffset);
            midpoint.Position += midpoint.RightAxis * rightDisplacement + midpoint.UpAxis * upDisplacement;
            Vector3 preservedDirection = Normalize(midpoint.Position - currentPoint.Position);
            (Vector3 preservedRight, Vector3 preservedUp) = CreateOrthogonalAxes(preservedDirection);
            currentPoint.ForwardAxis = preservedDirection;
            currentPoint.RightAxis = preservedRight;
            currentPoint.UpAxis = preservedUp;
            Vector3 displacedDirection = Normalize(nextPoint.Position - midpoint.Position);
            (Vector3 displacedRight, Vector3 displacedUp) = CreateOrthogonalAxes(displacedDirection);
            midpoint.ForwardAxis = displacedDirection;
            midpoint.RightAxis = displacedRight;
            midpoint.UpAxis = displacedUp;
        }
    }

    /// <summary>
    /// Describes one branch: its slice of branchPoints, when it starts to appear, and its width and
    /// alpha multipliers.
    /// </summary>
    internal struct LightningBranchData
    {
        public int StartIndex;
        public int PointCount;
        public float StartVisibility;
        public float WidthMultiplier;
        public float AlphaMultiplier;
    }

    internal struct LightningPointData
    {
        public Vector3 Position;
        public Vector3 ForwardAxis;
        public Vector3 RightAxis;
        public Vector3 UpAxis;
        /// <summary>
        /// Whether midpoints next to this point are displaced during refinement.
        /// </summary>
        public bool SupportsNextGenerations;
    }

    /// <summary>
    /// Returns a value between minimum and maximum that is the same every time for the same seed.
    /// </summary>
    private static float RandomRange(int seed, float minimum, float maximum)
    {
        return Mathf.Lerp(minimum, maximum, Hash01(seed));
    }

    /// <summary>
    /// Mixes the seed's bits with shifts and multiplications, then maps the low 24 bits into the
    /// range 0 to 1. Casting to uint lets negative seeds hash like any others.
    /// </summary>
    private static float Hash01(int seed)
    {
        unchecked
        {
            uint state = (uint)seed;
            state ^= state >> 16;
            state *= 0x85EBCA6B;
            state ^= state >> 13;
            state *= 0xC2B2AE35;
            state ^= state >> 16;
            // Dividing by 2^24 - 1 makes both 0 and 1 reachable.
            return (state & 0x00FFFFFF) / 16777215f;
        }
    }

    private static float Clamp01(float value)
    {
        return Mathf.Clamp01(value);
    }

    /// <summary>
    /// Near-zero vectors return up, so no later step divides by zero.
    /// </summary>
    private static Vector3 Normalize(Vector3 value)
    {
        float magnitude = value.magnitude;
        return magnitude > 0.00001f ? value / magnitude : Vector3.up;
    }
}

/// <summary>
/// Carries a bolt from GenerateData to ApplyGeneratedData. BranchPoints holds every branch's points
/// one after another, and LightningBranches indexes into it.
/// </summary>
internal class RustLightningBoltGeneratedData
{
    public RustLightningBolt.LightningPointData[] LightningPoints;
    public RustLightningBolt.LightningBranchData[] LightningBranches;
    public RustLightningBolt.LightningPointData[] BranchPoints;

    public RustLightningBoltGeneratedData(RustLightningBolt.LightningPointData[] lightningPoints, RustLightningBolt.LightningBranchData[] lightningBranches, RustLightningBolt.LightningPointData[] branchPoints)
    {
        LightningPoints = lightningPoints;
        LightningBranches = lightningBranches;
        BranchPoints = branchPoints;
    }
}
