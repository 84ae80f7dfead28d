// Stand-in for the Unity engine: meshes, materials, renderers, lights, particles and audio, as data holders with no drawing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, RGBAHalf, RGBAFloat }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    public class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], directions = new Vector3[0];
        Color[] tints = new Color[0];
        int[] indices = new int[0];
        readonly List<Vector4>[] channels = new List<Vector4>[8];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool dynamic { get; private set; }
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])directions.Clone(); set => directions = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])tints.Clone(); set => tints = (Color[])value.Clone(); }
        /// <summary>
        /// The triangles setter takes any indices here, while Unity rejects indices past the vertex
        /// count with an error.
        /// </summary>
        public int[] triangles { get => (int[])indices.Clone(); set { indices = (int[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv
        {
            get { var c = channels[0] ?? new List<Vector4>(); var a = new Vector2[c.Count]; for (int i = 0; i < a.Length; i++) a[i] = new Vector2(c[i].x, c[i].y); return a; }
            set { var c = channels[0] = new List<Vector4>(); foreach (var v in value) c.Add(v); }
        }
        public int vertexCount => positions.Length;
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int bindposeCount => bindposes.Length;
        public void Clear(bool keepVertexLayout = true) { positions = new Vector3[0]; directions = new Vector3[0]; tints = new Color[0]; indices = new int[0]; Array.Clear(channels); }
        public void MarkDynamic() => dynamic = true;
        /// <summary>
        /// UploadMeshData does nothing here. In Unity, passing true frees the CPU copy so later
        /// reads of vertices and triangles fail, but this mesh stays readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void SetVertices(List<Vector3> v) => positions = v.ToArray();
        public void SetNormals(List<Vector3> v) => directions = v.ToArray();
        public void SetColors(List<Color> v) => tints = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetUVs(int channel, List<Vector2> v) { var c = channels[channel] = new List<Vector4>(); foreach (var x in v) c.Add(x); }
        public void SetUVs(int channel, List<Vector3> v) { var c = channels[channel] = new List<Vector4>(); foreach (var x in v) c.Add(x); }
        public void SetUVs(int channel, List<Vector4> v) => channels[channel] = new List<Vector4>(v);
        public void GetUVs(int channel, List<Vector4> v) { v.Clear(); if (channels[channel] != null) v.AddRange(channels[channel]); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The submesh argument is ignored: each call replaces the single index list, where Unity
        /// keeps separate lists per submesh and errors on a submesh index past subMeshCount.
        /// </summary>
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true) { indices = (int[])t.Clone(); if (calculateBounds) RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }
        // Area-weighted face normals summed at each corner.
        public void RecalculateNormals()
        {
            var n = new Vector3[positions.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                Vector3 f = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            directions = n;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        /// <summary>
        /// Every shader reports itself supported here; in Unity this depends on the graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out float v) ? v : 0f;
    }

    // Named properties kept by id, as a material or property block holds them.
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public void SetMatrix(int id, Matrix4x4 v) => values[id] = v;
        public void SetMatrix(string name, Matrix4x4 v) => SetMatrix(Shader.PropertyToID(name), v);
        public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? (float)v : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? v is Color c ? c : (Vector4)v : default;
        public Color GetColor(string name) => GetVector(name);
        public Matrix4x4 GetMatrix(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? (Matrix4x4)v : Matrix4x4.identity;
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.properties.values) properties.values[p.Key] = p.Value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetFloat(string name, float v) => properties.SetFloat(name, v);
        public void SetFloat(int id, float v) => properties.SetFloat(id, v);
        public void SetColor(string name, Color v) => properties.SetColor(name, v);
        public void SetColor(int id, Color v) => properties.SetColor(id, v);
        public void SetVector(string name, Vector4 v) => properties.SetVector(name, v);
        public void SetVector(int id, Vector4 v) => properties.SetVector(id, v);
        public float GetFloat(string name) => properties.GetFloat(name);
        public Color GetColor(string name) => properties.GetColor(name);
        public Vector4 GetVector(string name) => properties.GetVector(name);
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Cubemap : Texture
    {
        public int width { get; }
        public int mipmapCount { get; }
        public TextureFormat format { get; }
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = width; this.format = format;
            int levels = 1;
            if (mipChain) for (int n = width; n > 1; n >>= 1) levels++;
            mipmapCount = levels;
            pixels = new Color[6, levels][];
        }
        readonly Color[,][] pixels;
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) => pixels[(int)face, miplevel] = (Color[])colors.Clone();
        public Color[] GetPixels(CubemapFace face, int miplevel) => (Color[])(pixels[(int)face, miplevel] ?? new Color[Math.Max(1, width >> miplevel) * Math.Max(1, width >> miplevel)]).Clone();
        /// <summary>
        /// Apply does nothing. With makeNoLongerReadable true, Unity would make later GetPixels
        /// calls fail, but here the pixels stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Reading material returns the shared material itself, so changes reach every renderer
        /// using it; Unity instead makes and assigns a per-renderer copy on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        /// <summary>
        /// A null block throws here, while in Unity SetPropertyBlock(null) clears the renderer's
        /// block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var p in block.values) properties.values[p.Key] = p.Value;
        }
        internal virtual Bounds LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        // The world-space box around the eight corners of the local bounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 Corner(int i) => transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                var b = new Bounds(Corner(0), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(Corner(i));
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The mesh getter hands back the shared mesh; Unity duplicates a shared mesh on first read
        /// so edits stay on this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds() => localBounds;
        // Copies the shared mesh as it stands; the stand-in keeps no bone weights to deform it by.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.colors = sharedMesh.colors;
            mesh.uv = sharedMesh.uv; mesh.triangles = sharedMesh.triangles;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < points.Length; i++) points[i] = p[i]; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public static class RenderSettings
    {
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public float Evaluate(float t, float lerp = 0) => curve != null ? curveMultiplier * curve.Evaluate(t) : constantMin + (constantMax - constantMin) * lerp;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public sealed class MainModule
        {
            public bool loop = true, prewarm;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5, startSize = 1, startSpeed = 5, startRotation = 0, gravityModifier = 0;
            public Color startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1, angle = 25;
            public Vector3 scale = Vector3.one, position;
        }
        public sealed class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10;
        }
        public sealed class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1, frequency = .5f;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1;
        }
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x = 0, y = 0, z = 0;
        }
        public sealed class RotationOverLifetimeModule
        {
            public bool enabled, separateAxes;
            public MinMaxCurve x = 0, y = 0, z = 0;
        }
        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public Gradient color = new Gradient();
        }
        public MainModule main { get; } = new MainModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        /// <summary>
        /// Stop only clears the flag: withChildren and stopBehavior are ignored, where Unity also
        /// stops child systems when asked and can clear live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        // A particle system comes with its renderer.
        internal override void OnAttach() { if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class AudioClip : Object
    {
        float[] buffer;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples => buffer.Length / Math.Max(1, channels);
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, buffer = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, buffer, offsetSamples * channels, Math.Min(data.Length, buffer.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(buffer, offsetSamples * channels, data, 0, Math.Min(data.Length, buffer.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true once a clip is set and played, even for a non-looping clip; in
        /// Unity it turns false when playback reaches the end.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }

    // Loads a blank placeholder asset of the asked type: there is no art here. The same path gives the same asset.
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();
        /// <summary>
        /// Load never returns null here, whereas Unity returns null when no asset of that type is
        /// at the path.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue((typeof(T), path), out var asset) || !asset)
            {
                asset = typeof(T) == typeof(Material) ? new Material(new Shader { name = path })
                      : (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = path;
                loaded[(typeof(T), path)] = asset;
            }
            return (T)asset;
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum CullMode { Off, Front, Back }
    public class RenderPipelineAsset : ScriptableObject { }
    // No render pipeline is set: there is no renderer.
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline => null; }
}
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset { public bool supportsCameraOpaqueTexture { get; set; } }
}
