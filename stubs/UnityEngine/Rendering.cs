// Stand-in for the Unity engine's rendering parts: cameras (the main camera is the one tagged MainCamera), meshes,
// the renderers that draw them (mesh, skinned mesh, line and particle renderers, LOD groups) with their shadow mode
// and bounds, render textures, Graphics.Blit and LayerMask. Nothing is drawn on a screen: each part holds the values
// set on it, a mesh its vertices and indices, and a blit really copies pixels, so what a mod builds can be read back.
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on a live object tagged MainCamera, or null.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>The vertical angle the camera sees, in degrees.</summary>
        public float fieldOfView { get; set; } = 65f;

        /// <summary>Where a point of the world shows on the screen, in pixels from the bottom left, its z how far in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (local.z <= 0f) return new Vector3(0f, 0f, local.z);
            float scale = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(Screen.width / 2f + local.x / local.z * scale, Screen.height / 2f + local.y / local.z * scale, local.z);
        }
    }

    /// <summary>A mesh's vertices, colours and the indices of each of its parts.</summary>
    public sealed class Mesh : Object
    {
        private readonly List<Vector3> vertexList = new List<Vector3>();
        private readonly List<Color> colourList = new List<Color>();
        private readonly List<(int[] Indices, MeshTopology Topology)> parts = new List<(int[], MeshTopology)>();

        public bool isDynamic { get; private set; }
        public int vertexCount => vertexList.Count;
        public Vector3[] vertices { get => vertexList.ToArray(); set { vertexList.Clear(); vertexList.AddRange(value); } }
        public Color[] colors { get => colourList.ToArray(); set { colourList.Clear(); colourList.AddRange(value); } }
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => parts.Count;
            set
            {
                while (parts.Count < value) parts.Add((new int[0], MeshTopology.Triangles));
                while (parts.Count > value) parts.RemoveAt(parts.Count - 1);
            }
        }

        public void MarkDynamic() => isDynamic = true;
        public void Clear() { vertexList.Clear(); colourList.Clear(); parts.Clear(); }
        public void SetVertices(List<Vector3> inVertices) { vertexList.Clear(); vertexList.AddRange(inVertices); }
        public void SetColors(List<Color> inColors) { colourList.Clear(); colourList.AddRange(inColors); }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= parts.Count) subMeshCount = submesh + 1;
            int[] shifted = indices.ToArray();
            for (int i = 0; i < shifted.Length; i++) shifted[i] += baseVertex;
            parts[submesh] = (shifted, topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])parts[submesh].Indices.Clone();
        public MeshTopology GetTopology(int submesh) => parts[submesh].Topology;

        public void RecalculateBounds()
        {
            if (vertexList.Count == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 low = vertexList[0], high = vertexList[0];
            foreach (Vector3 v in vertexList) { low = Vector3.Min(low, v); high = Vector3.Max(high, v); }
            bounds = new Bounds((low + high) / 2f, high - low);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds other) { Encapsulate(other.min); Encapsulate(other.max); }
        public void Expand(float amount) => size += new Vector3(amount, amount, amount);
        public bool Contains(Vector3 point) => point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);
        public bool Intersects(Bounds other) => min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        private void SetMinMax(Vector3 low, Vector3 high)
        {
            size = high - low;
            center = low + size * 0.5f;
        }
    }

    /// <summary>What draws a component: switched on or off, with its materials.</summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The mesh's box in the object's own frame; a unit cube unless set.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The box in the world that holds the mesh's box as the object is placed, turned and scaled.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    Vector3 at = new Vector3((corner & 1) != 0 ? local.max.x : local.min.x,
                                             (corner & 2) != 0 ? local.max.y : local.min.y,
                                             (corner & 4) != 0 ? local.max.z : local.min.z);
                    world.Encapsulate(transform.TransformPoint(at));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>A line through its points, in world space or the object's own.</summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set { Vector3[] kept = new Vector3[Math.Max(0, value)]; Array.Copy(points, kept, Math.Min(points.Length, kept.Length)); points = kept; }
        }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        /// <summary>Takes the first positionCount points of the array.</summary>
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i]; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
    }

    /// <summary>A particle effect's settings; no particles are simulated.</summary>
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public sealed class MainModule
        {
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
        }

        /// <summary>Whether it gives off particles; a view of its system, so what is set on a copy sets it.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }

        private bool emitting = true;
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main { get; private set; } = new MainModule();
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    /// <summary>The renderers of each level of detail, nearest first.</summary>
    public sealed class LODGroup : Component
    {
        private LOD[] levels = new LOD[0];
        public LOD[] GetLODs() => (LOD[])levels.Clone();
        public void SetLODs(LOD[] lods) => levels = (LOD[])lods.Clone();
        public int lodCount => levels.Length;
    }

    /// <summary>A texture drawn into by Graphics.Blit and read back with Texture2D.ReadPixels.</summary>
    public sealed class RenderTexture : Texture
    {
        internal Color[] pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format = RenderTextureFormat.ARGB32) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.pixels = new Color[0]; }
    }

    public static class Graphics
    {
        /// <summary>Copies the part of <paramref name="source"/> that scale and offset pick (in parts of its size) onto the whole of dest, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (!(source is Texture2D from) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x;
                    float v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    dest.pixels[y * dest.width + x] = from.GetPixel(Mathf.FloorToInt(u * from.width), Mathf.FloorToInt(v * from.height));
                }
            }
        }

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
    }

    public struct LayerMask
    {
        /// <summary>The layers the engine names itself; a game's own layers are set in its project, which the stand-in has none of.</summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>The layer of that name, or -1 when no layer has it.</summary>
        public static int NameToLayer(string layerName) => layerName == null ? -1 : System.Array.IndexOf(all, layerName);

        /// <summary>The layers a game's project names, after the engine's own: set by the game's stand-in.</summary>
        private static readonly string[] all = Named();
        private static string[] Named() { string[] list = new string[32]; System.Array.Copy(names, list, names.Length); return list; }

        /// <summary>Names a layer as a game's project does.</summary>
        public static void Define(int layer, string layerName) => all[layer] = layerName;

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? all[layer] ?? "" : "";

        /// <summary>The mask of the layers of those names; a name no layer has adds nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames) { int layer = NameToLayer(layerName); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }
}
