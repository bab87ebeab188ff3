// Stand-in for the Unity engine's physics queries and bodies: colliders (a sphere and a box) with their bounds,
// rigid bodies with their velocity, and the overlap query answered from the colliders that exist, on the layers
// asked. Nothing moves by itself: a body's velocity is what was set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public Vector3 center;
        /// <summary>The body the collider moves with: the first up its hierarchy.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position + center, Vector3.zero);
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            return new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.one * (2f * radius));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 linearVelocity;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            (int, int) pair = layer1 <= layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore) ignored.Add(pair); else ignored.Remove(pair);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignored.Contains(layer1 <= layer2 ? (layer1, layer2) : (layer2, layer1));

        /// <summary>The live colliders on the masked layers whose bounds come within the radius of the point.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if ((collider.ClosestPointOnBounds(position) - position).sqrMagnitude <= radius * radius) found.Add(collider);
            }
            return found.ToArray();
        }

        /// <summary>As OverlapSphere, into the given array: how many were put there, at most its length.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
    }
}
