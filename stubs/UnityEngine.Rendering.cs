// Stand-in for the engine's rendering types (meshes, materials, textures, renderers, particles, curves, cameras); they hold settings and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices, m_Normals; Vector2[] m_UV; Color[] m_Colors; int[] m_Triangles;
        BoneWeight[] m_BoneWeights; Matrix4x4[] m_Bindposes; Bounds m_Bounds;
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        static T[] Store<T>(T[] a) => a == null ? null : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Store(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Store(value); }
        public Vector2[] uv { get => Copy(m_UV); set => m_UV = Store(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Store(value); }
        public IndexFormat indexFormat { get; set; }
        // A 16-bit index buffer can't hold an index past 65535, so such triangles are refused.
        public int[] triangles
        {
            get => Copy(m_Triangles);
            // Unlike Unity, which logs an error and refuses such arrays, this setter accepts
            // indices past the vertex count and a length that is not a multiple of three.
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value != null && value.Any(i => i > ushort.MaxValue)) { Debug.LogError("Mesh indices exceed the 16-bit index format."); return; }
                m_Triangles = Store(value); RecalculateBounds();
            }
        }
        public BoneWeight[] boneWeights { get => Copy(m_BoneWeights); set => m_BoneWeights = Store(value); }
        public Matrix4x4[] bindposes { get => Copy(m_Bindposes); set => m_Bindposes = Store(value); }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices == null || m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * .5f, max - min);
        }

        public void RecalculateNormals()
        {
            if (m_Vertices == null) return;
            var n = new Vector3[m_Vertices.Length];
            var t = m_Triangles ?? new int[0];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                var face = Vector3.Cross(b - a, c - a);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        HashSet<string> keywords = new HashSet<string>();
        protected Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            textures = new Dictionary<string, Texture>(source.textures); colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats); keywords = new HashSet<string>(source.keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out var v) ? v : default;
        public void Clear() { vectors.Clear(); floats.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
        }
    }

    public class Texture : Object
    {
        [SerializeField] internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels = new Color32[0];
        Texture2D() { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Reinitialize(width, height);
        }
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public bool Reinitialize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            m_Width = width; m_Height = height; pixels = new Color32[width * height];
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size does not match the texture.");
            pixels = (Color32[])colors.Clone();
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return default;
            return pixels[Wrap(y, height) * width + Wrap(x, width)];
        }
        int Wrap(int i, int size) => wrapMode == TextureWrapMode.Repeat ? ((i % size) + size) % size : Math.Max(0, Math.Min(size - 1, i));
        /// <summary>
        /// Both arguments are ignored: pixels stay readable after makeNoLongerReadable, whereas
        /// Unity then throws on reads such as GetPixels32.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored and the texture keeps its earlier format, whereas Unity gives
        /// a decoded PNG the RGBA32 format and a JPG RGB24, and can leave the texture unreadable.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        [field: SerializeField] public bool forceRenderingOff { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock(); block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public SkinQuality quality { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        Mesh owned;
        public Mesh mesh
        {
            get
            {
                if (owned == null || !ReferenceEquals(owned, sharedMesh))
                {
                    owned = sharedMesh == null ? new Mesh() : Instantiate(sharedMesh);
                    if (sharedMesh != null) owned.name = sharedMesh.name + " Instance";
                    sharedMesh = owned;
                }
                return owned;
            }
            set { owned = value; sharedMesh = value; }
        }
    }

    public class TrailRenderer : Renderer
    {
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float minVertexDistance { get; set; } = .1f;
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();
        [field: SerializeField] public bool emitting { get; set; } = true;
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }

    public class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public Mesh mesh { get; set; }
        [field: SerializeField] public float maxParticleSize { get; set; } = .5f;
        [field: SerializeField] public float sortingFudge { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationTimeMode { Lifetime = 0, Speed = 1, FPS = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        internal struct MainData
        {
            public bool playOnAwake, loop, startRotation3D, startSize3D;
            public float duration;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startRotationX, startRotationY, startRotationZ, startSizeX, startSizeY, startSizeZ;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles;
        }
        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime; public Burst[] bursts; }
        internal struct ShapeData { public bool enabled; public ParticleSystemShapeType shapeType; public Vector3 scale; public float radius, radiusThickness; }
        internal struct AxesData { public bool enabled, separateAxes; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct SheetData
        {
            public bool enabled; public int numTilesX, numTilesY; public float fps;
            public ParticleSystemAnimationType animation; public ParticleSystemAnimationTimeMode timeMode;
            public MinMaxCurve frameOverTime, startFrame;
        }

        [SerializeField] internal MainData m_Main = new MainData
        {
            playOnAwake = true, loop = true, duration = 5f, startLifetime = 5f, startSpeed = 5f, startColor = Color.white,
            startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, maxParticles = 1000, scalingMode = ParticleSystemScalingMode.Local
        };
        [SerializeField] internal EmissionData m_Emission = new EmissionData { enabled = true, rateOverTime = 10f, bursts = new Burst[0] };
        [SerializeField] internal ShapeData m_Shape = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, scale = Vector3.one, radius = 1f, radiusThickness = 1f };
        [SerializeField] internal AxesData m_Velocity, m_Force, m_Size = new AxesData { x = 1f, y = 1f, z = 1f };
        [SerializeField] internal ColorData m_Color = new ColorData { color = Color.white };
        [SerializeField] internal SheetData m_Sheet = new SheetData { numTilesX = 1, numTilesY = 1, fps = 30f, frameOverTime = 1f };
        [SerializeField] bool playing = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        /// <summary>
        /// stopBehavior is ignored and only the playing flag drops, since no particles exist in
        /// this stub; Unity also removes live particles under StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var s in Systems(withChildren)) s.playing = false; }
        ParticleSystem[] Systems(bool withChildren) => withChildren && gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// In Unity, adding a ParticleSystem adds a ParticleSystemRenderer with it; this stub's
        /// ParticleSystem does not bring one, so this adds it when the object has none.
        /// </summary>
        public static void EnsureRenderer(GameObject go)
        {
            if (go != null && go.GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>();
        }

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool playOnAwake { get => s.m_Main.playOnAwake; set => s.m_Main.playOnAwake = value; }
            public bool loop { get => s.m_Main.loop; set => s.m_Main.loop = value; }
            public float duration { get => s.m_Main.duration; set => s.m_Main.duration = value; }
            public MinMaxCurve startDelay { get => s.m_Main.startDelay; set => s.m_Main.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.m_Main.startLifetime; set => s.m_Main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_Main.startSpeed; set => s.m_Main.startSpeed = value; }
            public MinMaxGradient startColor { get => s.m_Main.startColor; set => s.m_Main.startColor = value; }
            public bool startRotation3D { get => s.m_Main.startRotation3D; set => s.m_Main.startRotation3D = value; }
            public MinMaxCurve startRotationX { get => s.m_Main.startRotationX; set => s.m_Main.startRotationX = value; }
            public MinMaxCurve startRotationY { get => s.m_Main.startRotationY; set => s.m_Main.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.m_Main.startRotationZ; set => s.m_Main.startRotationZ = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Main.simulationSpace; set => s.m_Main.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_Main.scalingMode; set => s.m_Main.scalingMode = value; }
            public int maxParticles { get => s.m_Main.maxParticles; set => s.m_Main.maxParticles = value; }
            public bool startSize3D { get => s.m_Main.startSize3D; set => s.m_Main.startSize3D = value; }
            public MinMaxCurve startSizeX { get => s.m_Main.startSizeX; set => s.m_Main.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.m_Main.startSizeY; set => s.m_Main.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.m_Main.startSizeZ; set => s.m_Main.startSizeZ = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Emission.enabled; set => s.m_Emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_Emission.rateOverTime; set => s.m_Emission.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.m_Emission.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Shape.enabled; set => s.m_Shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_Shape.shapeType; set => s.m_Shape.shapeType = value; }
            public Vector3 scale { get => s.m_Shape.scale; set => s.m_Shape.scale = value; }
            public float radius { get => s.m_Shape.radius; set => s.m_Shape.radius = value; }
            public float radiusThickness { get => s.m_Shape.radiusThickness; set => s.m_Shape.radiusThickness = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Velocity.enabled; set => s.m_Velocity.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_Velocity.space; set => s.m_Velocity.space = value; }
            public MinMaxCurve x { get => s.m_Velocity.x; set => s.m_Velocity.x = value; }
            public MinMaxCurve y { get => s.m_Velocity.y; set => s.m_Velocity.y = value; }
            public MinMaxCurve z { get => s.m_Velocity.z; set => s.m_Velocity.z = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem s; internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Force.enabled; set => s.m_Force.enabled = value; }
            public MinMaxCurve x { get => s.m_Force.x; set => s.m_Force.x = value; }
            public MinMaxCurve y { get => s.m_Force.y; set => s.m_Force.y = value; }
            public MinMaxCurve z { get => s.m_Force.z; set => s.m_Force.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Color.enabled; set => s.m_Color.enabled = value; }
            public MinMaxGradient color { get => s.m_Color.color; set => s.m_Color.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Size.enabled; set => s.m_Size.enabled = value; }
            public bool separateAxes { get => s.m_Size.separateAxes; set => s.m_Size.separateAxes = value; }
            public MinMaxCurve x { get => s.m_Size.x; set => s.m_Size.x = value; }
            public MinMaxCurve y { get => s.m_Size.y; set => s.m_Size.y = value; }
            public MinMaxCurve z { get => s.m_Size.z; set => s.m_Size.z = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Sheet.enabled; set => s.m_Sheet.enabled = value; }
            public int numTilesX { get => s.m_Sheet.numTilesX; set => s.m_Sheet.numTilesX = value; }
            public int numTilesY { get => s.m_Sheet.numTilesY; set => s.m_Sheet.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.m_Sheet.animation; set => s.m_Sheet.animation = value; }
            public MinMaxCurve frameOverTime { get => s.m_Sheet.frameOverTime; set => s.m_Sheet.frameOverTime = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => s.m_Sheet.timeMode; set => s.m_Sheet.timeMode = value; }
            public float fps { get => s.m_Sheet.fps; set => s.m_Sheet.fps = value; }
            public MinMaxCurve startFrame { get => s.m_Sheet.startFrame; set => s.m_Sheet.startFrame = value; }
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var camera in Engine.Live<Camera>())
                    if (camera.enabled && camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }
    }

    public class Animator : Behaviour
    {
        [field: SerializeField] public bool fireEvents { get; set; } = true;
    }
}
