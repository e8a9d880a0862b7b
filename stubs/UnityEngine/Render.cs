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

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Apply does nothing here; Unity uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        // Every shader name is known; the same name gives the same shader object.
        public static Shader Find(string name)
        {
            // An unknown name still gives a new shader here, unlike Unity, which returns null.
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
        public int renderQueue { get; set; } = -1;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Mesh : Object
    {
        List<Vector3> verts = new List<Vector3>();
        List<Color> cols = new List<Color>();
        List<int> tris = new List<int>();
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public void Clear() { verts.Clear(); cols.Clear(); tris.Clear(); bounds = default; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => verts = new List<Vector3>(inVertices);
        public void SetColors(List<Color> inColors) => cols = new List<Color>(inColors);
        /// <summary>
        /// The submesh argument is ignored, so there is only one index list; Unity keeps a separate
        /// one for each submesh.
        /// </summary>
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
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// The base renderer reports zero-size bounds at its position, not bounds that cover what
        /// it draws.
        /// </summary>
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
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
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
        }
        public struct EmissionModule { internal ParticleSystem ps; public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; } }
        public struct ShapeModule { internal ParticleSystem ps; public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; } }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.colGradient; set => ps.colGradient = value; }
        }

        internal MinMaxCurve gravity, lifetime = 5f, size = 1f;
        internal MinMaxGradient colGradient;
        internal bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace space;
        readonly List<EmitParams> emitted = new List<EmitParams>();

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets the flag; no particles are simulated or emitted over time, as they would
        /// be in Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored here; Unity also stops the child particle systems when it is
        /// true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(); }
        public void Clear() => emitted.Clear();
        // Emitted particles are kept (up to maxParticles, oldest dropped) so the host can count them.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) emitted.Add(emitParams);
            if (emitted.Count > maxParticles) emitted.RemoveRange(0, emitted.Count - maxParticles);
        }
    }
}
