// Stand-in for the Unity engine's cameras and renderers: Camera (the main camera is the one tagged MainCamera),
// Renderer with its shadow mode and bounds, the mesh renderers, Bounds, LayerMask and ShadowCastingMode. Nothing
// is drawn; a renderer only holds its state.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on a live object tagged MainCamera, or null.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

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

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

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

        private void SetMinMax(Vector3 low, Vector3 high)
        {
            size = high - low;
            center = low + size * 0.5f;
        }
    }

    public struct LayerMask
    {
        /// <summary>The layers the engine names itself; a game's own layers are set in its project, which the stand-in has none of.</summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>The layer of that name, or -1 when no layer has it.</summary>
        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
