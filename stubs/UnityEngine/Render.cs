// Stand-in for Unity's rendering assets and components (textures, sprites, materials, meshes, fonts, renderers, particles) as plain state holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : default;
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        // Every shader name is known; the same name gives the same shader object.
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => props["_MainTex"] = value; }
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void EnableKeyword(string keyword) => props["kw:" + keyword] = true;
        public void DisableKeyword(string keyword) => props.Remove("kw:" + keyword);
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; }
    }

    public sealed class Mesh : Object
    {
        List<Vector3> verts = new List<Vector3>();
        List<Color> cols = new List<Color>();
        List<int> tris = new List<int>();
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => verts.Count;
        public Vector3[] vertices { get => verts.ToArray(); set { verts = value.ToList(); RecalculateBounds(); } }
        public Color[] colors { get => cols.ToArray(); set => cols = value.ToList(); }
        public int[] triangles { get => tris.ToArray(); set { tris = value.ToList(); RecalculateBounds(); } }
        public void Clear() { verts.Clear(); cols.Clear(); tris.Clear(); bounds = default; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => verts = new List<Vector3>(inVertices);
        public void SetColors(List<Color> inColors) => cols = new List<Color>(inColors);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            tris = new List<int>(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial }; set => sharedMaterial = value?.FirstOrDefault(); }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m == null ? base.bounds : Physics.Corners(transform, m.bounds.center, m.bounds.size); }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        static float Sample<T>(T[] keys, Func<T, float> time, Func<T, float> value, float t)
        {
            if (keys.Length == 0) return 1f;
            var k = keys.OrderBy(time).ToArray();
            if (t <= time(k[0])) return value(k[0]);
            for (int i = 1; i < k.Length; i++)
                if (t <= time(k[i])) return Mathf.Lerp(value(k[i - 1]), value(k[i]), Mathf.InverseLerp(time(k[i - 1]), time(k[i]), t));
            return value(k[k.Length - 1]);
        }
        public Color Evaluate(float time) => new Color(
            Sample(colorKeys, k => k.time, k => k.color.r, time), Sample(colorKeys, k => k.time, k => k.color.g, time),
            Sample(colorKeys, k => k.time, k => k.color.b, time), Sample(alphaKeys, k => k.time, k => k.alpha, time));
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Gradient gradient { get; set; }
            public Color color { get; set; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = Color.white; }
            public MinMaxGradient(Color color) { gradient = null; this.color = color; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }
        // Modules are views onto the particle system, as in Unity: setting a property changes the system.
        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve gravityModifier { get => ps.gravity; set => ps.gravity = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
            public MinMaxCurve startLifetime { get => ps.lifetime; set => ps.lifetime = value; }
            public MinMaxCurve startSize { get => ps.size; set => ps.size = value; }
            public MinMaxCurve startSpeed { get => ps.speed; set => ps.speed = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }
        public struct EmissionModule { internal ParticleSystem ps; public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; } }
        public struct ShapeModule { internal ParticleSystem ps; public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; } }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.colGradient; set => ps.colGradient = value; }
        }

        internal MinMaxCurve gravity, lifetime = 5f, size = 1f, speed = 5f;
        internal MinMaxGradient startColor = Color.white, colGradient;
        internal bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace space;
        readonly List<EmitParams> emitted = new List<EmitParams>();

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public int particleCount => emitted.Count;
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => Play();
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(); }
        public void Clear() => emitted.Clear();
        public void Clear(bool withChildren) => Clear();
        // Emitted particles are kept (up to maxParticles, oldest dropped) so the host can count them.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) emitted.Add(emitParams);
            if (emitted.Count > maxParticles) emitted.RemoveRange(0, emitted.Count - maxParticles);
        }
        public void Emit(int count) => Emit(new EmitParams { position = transform.position, startLifetime = lifetime.constant, startSize = size.constant, startColor = startColor.color }, count);
    }
}
