// Stand-in for Unity's render pipeline side (CoreModule rendering types, SRP Core, HDRP, VFX Graph): state holders.
// Nothing is drawn; materials keep their properties by Shader.PropertyToID id, renderers keep materials and
// property blocks, volumes, decals and visual effects keep what is set.
namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Always makes a new Shader with the given name; Unity returns null when no shader has
        /// that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D { name = "UnityWhite" };
    }
    public class Sprite : Object { }

    // Material and MaterialPropertyBlock keep values by property id.
    public class PropertySheet
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
    }

    public class Material : Object
    {
        internal PropertySheet props = new PropertySheet();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        /// <summary>Stand-in only: the property names the material's shader declares (HasProperty answers from these and set ones).</summary>
        public readonly HashSet<int> declared = new HashSet<int>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material m)
        {
            name = m.name; shader = m.shader; renderQueue = m.renderQueue; enableInstancing = m.enableInstancing;
            doubleSidedGI = m.doubleSidedGI; globalIlluminationFlags = m.globalIlluminationFlags;
            foreach (var kv in m.props.values) props.values[kv.Key] = kv.Value;
            keywords.UnionWith(m.keywords); declared.UnionWith(m.declared); disabledPasses.UnionWith(m.disabledPasses);
            foreach (var kv in m.tags) tags[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        /// <summary>
        /// Stays a fixed 2000 unless set; Unity's getter gives the shader's queue when the material
        /// does not override it.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Also true for any id set through a Set call; Unity answers from the shader's declared
        /// properties only.
        /// </summary>
        public bool HasProperty(int id) => declared.Contains(id) || props.values.ContainsKey(id);
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        /// <summary>
        /// An id that was never set gives default (clear black, 0 or null); Unity gives the
        /// shader's default value for declared properties.
        /// </summary>
        public Color GetColor(int id) => props.Get<Color>(id);
        public float GetFloat(int id) => props.Get<float>(id);
        public Texture GetTexture(int id) => props.Get<Texture>(id);
        public Vector4 GetVector(int id) => props.Get<Vector4>(id);
        public Vector2 GetTextureOffset(int id) => props.Get<Vector2[]>(id)?[0] ?? Vector2.zero;
        public Vector2 GetTextureScale(int id) => props.Get<Vector2[]>(id)?[1] ?? Vector2.one;
        public void SetColor(int id, Color c) => props.values[id] = c;
        public void SetFloat(int id, float v) => props.values[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetTexture(int id, Texture t) => props.values[id] = t;
        public void SetVector(int id, Vector4 v) => props.values[id] = v;
        public void SetTextureOffset(int id, Vector2 o) => props.values[id] = new[] { o, GetTextureScale(id) };
        public void SetTextureScale(int id, Vector2 s) => props.values[id] = new[] { GetTextureOffset(id), s };
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        /// <summary>
        /// Always -1; Unity returns the index of the named pass when the shader has it.
        /// </summary>
        public int FindPass(string n) => -1;
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
        public void SetShaderPassEnabled(string p, bool e) { if (e) disabledPasses.Remove(p); else disabledPasses.Add(p); }
        /// <summary>
        /// Reads only tags set by SetOverrideTag and ignores searchFallbacks; Unity also reads the
        /// shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetOverrideTag(string t, string v) => tags[t] = v;
    }

    public class MaterialPropertyBlock
    {
        internal PropertySheet props = new PropertySheet();
        public MaterialPropertyBlock() { }
        public bool isEmpty => props.values.Count == 0;
        public void Clear() => props.values.Clear();
        public void SetColor(int id, Color c) => props.values[id] = c;
        public void SetFloat(int id, float v) => props.values[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetTexture(int id, Texture t) => props.values[id] = t;
        public void SetVector(int id, Vector4 v) => props.values[id] = v;
        public float GetFloat(int id) => props.Get<float>(id);
        public Color GetColor(int id) => props.Get<Color>(id);
        public Vector4 GetVector(int id) => props.Get<Vector4>(id);
        internal void CopyFrom(MaterialPropertyBlock o) { props.values.Clear(); if (o != null) foreach (var kv in o.props.values) props.values[kv.Key] = kv.Value; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        /// <summary>Stand-in only: the mesh's local bounds.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Collider.BoundsOf(transform, localBounds.center, localBounds.size);
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>
        /// Returns the shared material itself; Unity's getter instantiates a copy for this
        /// renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materialsArray => sharedMaterials;
        public void GetPropertyBlock(MaterialPropertyBlock p) => GetPropertyBlock(p, -1);
        public void GetPropertyBlock(MaterialPropertyBlock p, int i) => p.CopyFrom(blocks.TryGetValue(i, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock p) => SetPropertyBlock(p, -1);
        public void SetPropertyBlock(MaterialPropertyBlock p, int i)
        {
            if (p == null) { blocks.Remove(i); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(p);
            blocks[i] = copy;
        }
        public bool HasPropertyBlock() => blocks.Count > 0;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }


    public class Mesh : Object
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> triangles = new List<int>();
        public Mesh() { }
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => vertices.Count;
        public Bounds bounds { get; private set; }
        public void Clear() { vertices.Clear(); colors.Clear(); uvs.Clear(); triangles.Clear(); }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void SetColors(List<Color> c) { colors.Clear(); colors.AddRange(c); }
        /// <summary>
        /// The channel is ignored, so every call replaces the one UV list; Unity keeps each channel
        /// apart.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { this.uvs.Clear(); this.uvs.AddRange(uvs); }
        /// <summary>
        /// The submesh is ignored here and in GetTriangles; all triangles live in one list.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            this.triangles.Clear(); this.triangles.AddRange(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => triangles.ToArray();
        public void GetColors(List<Color> c) { c.Clear(); c.AddRange(colors); }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself; Unity's getter instantiates a copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Gives the first Camera found, whatever its tag; Unity's main is the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindFirstObjectByType<Camera>();
    }


    public class ParticleSystem : Component
    {
        [NonSerialized] bool playing;
        public bool isPlaying => playing;
        /// <summary>
        /// Follows Play and Stop only; Unity's IsAlive stays true while emitted particles remain
        /// alive.
        /// </summary>
        public bool IsAlive(bool withChildren) => playing;
        public EmissionModule emission => new EmissionModule { owner = this };
        internal MinMaxCurve rate = new MinMaxCurve(10f);
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            playing = true;
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.playing = true;
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored; both behaviours only clear the playing flag.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.playing = false;
        }

        public struct EmissionModule
        {
            internal ParticleSystem owner;
            public MinMaxCurve rateOverTime { get => owner.rate; set => owner.rate = value; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ClearFlag { None, Color, Depth, All }
    public enum CubemapFace { Unknown = -1, PositiveX }
    public enum DepthBits { None, Depth8, Depth16, Depth24 }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray }
    public enum RenderTextureMemoryless { None }

    /// <summary>Records what is drawn: the materials and property blocks of each full-screen draw.</summary>
    public class CommandBuffer
    {
        public readonly List<(Material material, MaterialPropertyBlock properties, int pass)> Draws = new List<(Material, MaterialPropertyBlock, int)>();
        public RTHandle Target;
    }

    public struct ScriptableRenderContext { }

    public class RTHandle
    {
        internal Texture texture = new Texture { name = "RTHandle" };
        public string name { get; internal set; }
        public bool released { get; private set; }
        public static implicit operator Texture(RTHandle h) => h?.texture;
        public void Release() => released = true;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Vector2 scaleFactor, int slices = 1, DepthBits depthBufferBits = DepthBits.None,
            GraphicsFormat colorFormat = GraphicsFormat.None, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, TextureDimension dimension = TextureDimension.Tex2D,
            bool enableRandomWrite = false, bool useMipMap = false, bool autoGenerateMips = true, bool isShadowMap = false,
            int anisoLevel = 1, float mipMapBias = 0, bool bindTextureMS = false, bool useDynamicScale = false,
            RenderTextureMemoryless memoryless = RenderTextureMemoryless.None, string name = "") => new RTHandle { name = name };
    }

    public static class TextureXR
    {
        public static int slices => 1;
        public static TextureDimension dimension => TextureDimension.Tex2D;
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader) => new Material(shader);
        public static void Destroy(Object obj) => Object.Destroy(obj);
        /// <summary>
        /// Records the draw in cmd.Draws instead of issuing it.
        /// </summary>
        public static void DrawFullScreen(CommandBuffer cmd, Material material, MaterialPropertyBlock properties = null, int shaderPassId = 0) =>
            cmd.Draws.Add((material, properties, shaderPassId));
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0,
            CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) => cmd.Target = buffer;
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight { get; set; } = 1f;
        public VolumeProfile profile { get; set; }
        public VolumeProfile sharedProfile { get => profile; set => profile = value; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, B10G11R11_UFloatPack32 = 74 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum DecalLayerEnum { Nothing = 0, DecalLayerDefault = 1, Everything = 255 }
    public enum CustomPassInjectionPoint { BeforeRendering, AfterOpaqueDepthAndNormal, BeforePreRefraction, BeforeTransparent, BeforePostProcess, AfterPostProcess }

    public class Fog : VolumeComponent { }

    public class HDCamera
    {
        public Camera camera;
    }

    public struct CustomPassContext
    {
        public CommandBuffer cmd;
        public HDCamera hdCamera;
        public MaterialPropertyBlock propertyBlock;
        public RTHandle cameraColorBuffer;
    }

    [Serializable]
    public class CustomPass
    {
        public string name = "Custom Pass";
        public bool enabled = true;
        internal bool isSetup;
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
        internal void DoSetup(CommandBuffer cmd) { if (!isSetup) { isSetup = true; Setup(default, cmd); } }
        internal void DoExecute(CustomPassContext ctx) => Execute(ctx);
        internal void DoCleanup() { if (isSetup) { isSetup = false; Cleanup(); } }
    }

    /// <summary>Runs its passes: Setup once, Execute for each rendered frame (the host calls Render), Cleanup when disabled.</summary>
    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new List<CustomPass>();

        /// <summary>Stand-in only: renders one frame through the enabled passes for the camera; returns the recorded draws.</summary>
        public CommandBuffer Render(Camera camera)
        {
            var cmd = new CommandBuffer();
            if (!isActiveAndEnabled) return cmd;
            var ctx = new CustomPassContext { cmd = cmd, hdCamera = new HDCamera { camera = camera }, propertyBlock = new MaterialPropertyBlock(), cameraColorBuffer = new RTHandle { name = "CameraColor" } };
            foreach (var p in customPasses)
            {
                if (!p.enabled) continue;
                p.DoSetup(cmd);
                p.DoExecute(ctx);
            }
            return cmd;
        }

        void OnDisable() { foreach (var p in customPasses) p.DoCleanup(); }
    }

    public class DecalProjector : MonoBehaviour
    {
        public bool affectsTransparency { get; set; }
        public DecalLayerEnum decalLayerMask { get; set; } = DecalLayerEnum.DecalLayerDefault;
        public float drawDistance { get; set; } = 1000f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public float fadeFactor { get; set; } = 1f;
        public Material material { get; set; }
        public Vector2 uvBias { get; set; }
        public Vector2 uvScale { get; set; } = Vector2.one;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class HDMaterial
    {
        /// <summary>
        /// Empty; HDRP's version sets the material's keywords and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffectAsset : Object { }

    public class VisualEffect : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public VisualEffectAsset visualEffectAsset { get; set; }
        /// <summary>Stand-in only: whether Play was called more recently than Stop.</summary>
        [field: NonSerialized] public bool playing { get; private set; }
        [field: NonSerialized] public int playCount { get; private set; }
        public void Play() { playing = true; playCount++; }
        public void Stop() => playing = false;
        public void Reinit() => playing = false;
        public void SetFloat(string n, float v) => floats[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out var v) ? v : 0f;
    }
}
