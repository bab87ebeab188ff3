// Stand-in for the engine's physics: colliders (box, sphere, capsule, mesh) with their world bounds, bodies that
// hold a position and velocity, and the queries (overlaps, ray, line and shape casts, penetration) answered from the
// colliders that exist, each taken as the box of its world bounds. Each frame a body that isn't kinematic moves by its
// velocity and is sent OnCollisionEnter as it comes to touch a collider; nothing else is simulated (no gravity, no
// bounce: it moves on).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The box in the world the collider fills.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The body this collider moves with: one on its object or a parent's.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.Cross(bounds, ray.origin, ray.direction, maxDistance, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { collider = this, distance = distance, point = ray.GetPoint(distance), normal = normal };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Physics.WorldBox(transform, center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Each axis of the diameter takes its own scale, so uneven scale gives an uneven box;
        /// Unity scales a sphere collider's radius by its largest absolute scale component and
        /// keeps it round.
        /// </summary>
        public override Bounds bounds => Physics.WorldBox(transform, center, Vector3.one * radius * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule stands along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                float length = Mathf.Max(height, radius * 2f);
                if (direction == 0) size.x = length; else if (direction == 2) size.z = length; else size.y = length;
                return Physics.WorldBox(transform, center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// sharedMesh is never read: every mesh collider is a unit cube about the transform, while
        /// Unity fits the collider to its mesh.
        /// </summary>
        public override Bounds bounds => Physics.WorldBox(transform, Vector3.zero, Vector3.one);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        /// <summary>The colliders it touched at the last step.</summary>
        internal HashSet<Collider> touching = new HashSet<Collider>();
        /// <summary>Wakes a resting body; nothing is simulated here, so no body rests.</summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Velocity changes at once, even on a kinematic body. Unity ignores forces on
            // kinematic bodies and applies the others during the next physics step, so there
            // velocity read right after AddForce is still the old value.
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / Mathf.Max(mass, 0.0001f);
            else linearVelocity += force * Time.fixedDeltaTime / (mode == ForceMode.Acceleration ? 1f : Mathf.Max(mass, 0.0001f));
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        /// <summary>The box in the world of a local box on a transform.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 scale = t.lossyScale;
            Vector3 half = Vector3.Scale(size * 0.5f, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Quaternion rotation = t.rotation;
            Vector3 middle = t.position + rotation * Vector3.Scale(center, scale);
            Vector3 extent = Vector3.zero;
            foreach (Vector3 axis in new[] { Vector3.right * half.x, Vector3.up * half.y, Vector3.forward * half.z })
            {
                Vector3 turned = rotation * axis;
                extent += new Vector3(Mathf.Abs(turned.x), Mathf.Abs(turned.y), Mathf.Abs(turned.z));
            }
            return new Bounds(middle, extent * 2f);
        }

        /// <summary>One step of the bodies: each that isn't kinematic moves by its velocity, and each collider it comes to
        /// touch (solid, not its own, the pair and their layers not set to ignore each other) is sent to it in
        /// OnCollisionEnter, once as the touch begins.</summary>
        internal static void Step(float seconds)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic || body.linearVelocity == Vector3.zero) continue;
                body.position += body.linearVelocity * seconds;
                HashSet<Collider> touching = new HashSet<Collider>();
                foreach (Collider own in body.GetComponentsInChildren<Collider>())
                    if (own.enabled && !own.isTrigger)
                        foreach (Collider other in Colliders(AllLayers, QueryTriggerInteraction.Ignore))
                            if (other.attachedRigidbody != body && !GetIgnoreCollision(own, other) && !GetIgnoreLayerCollision(own.gameObject.layer, other.gameObject.layer)
                                && own.bounds.Intersects(other.bounds) && touching.Add(other) && !body.touching.Contains(other))
                                Engine.Send(body.gameObject, "OnCollisionEnter", new Collision(other));
                body.touching = touching;
            }
        }

        /// <summary>The live colliders on the layers of the mask, triggers by the interaction asked.</summary>
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>Where a ray enters a box, within a distance: the slab test.</summary>
        internal static bool Cross(Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            // Because near starts at zero, a ray whose origin lies inside the box hits it at
            // distance zero; Unity's raycasts do not hit a collider the ray starts inside.
            float near = 0f, far = maxDistance;
            Vector3 min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float enter = Mathf.Min(t1, t2), exit = Mathf.Max(t1, t2);
                if (enter > near)
                {
                    near = enter;
                    Vector3 n = Vector3.zero;
                    if (axis == 0) n.x = -Mathf.Sign(d); else if (axis == 1) n.y = -Mathf.Sign(d); else n.z = -Mathf.Sign(d);
                    normal = n;
                }
                far = Mathf.Min(far, exit);
                if (near > far) return false;
            }
            distance = near;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        /// <summary>Every collider the ray meets within the distance, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 way = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (Cross(c.bounds, origin, way, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { collider = c, distance = distance, point = origin + way * distance, normal = normal });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // A turned query box becomes the axis-aligned box around its eight corners, so it can
            // catch more than Unity's oriented box: half extents (1,1,1) turned 45° about y reach
            // about 1.41 along x and z.
            Bounds box = new Bounds(center, Vector3.zero);
            foreach (float x in new[] { -1f, 1f }) foreach (float y in new[] { -1f, 1f }) foreach (float z in new[] { -1f, 1f })
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3(x, y, z)));
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        /// <summary>The colliders a capsule between two points touches, taken as spheres along its line.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt((point1 - point0).magnitude / Mathf.Max(radius, 0.05f)));
            return Colliders(layerMask, queryTriggerInteraction).Where(c =>
            {
                for (int i = 0; i <= steps; i++) if (c.bounds.SqrDistance(Vector3.Lerp(point0, point1, i / (float)steps)) <= radius * radius) return true;
                return false;
            }).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>What a capsule swept along a direction meets first: each collider by where the sweep first touches it.</summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 way = direction.normalized;
            float step = Mathf.Max(radius * 0.5f, 0.05f);
            // An infinite distance sweeps only 1000 units here. Each reported distance is the
            // first multiple of step that overlaps (radius 0.5 steps by 0.25), and the normal
            // always points back along the sweep; Unity gives the exact contact distance and the
            // surface normal.
            float reach = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                for (float gone = 0f; gone <= reach; gone += step)
                {
                    Vector3 a = point1 + way * gone, b = point2 + way * gone;
                    if (OverlapCapsuleOne(c, a, b, radius))
                    {
                        hits.Add(new RaycastHit { collider = c, distance = gone, point = c.ClosestPoint((a + b) * 0.5f), normal = -way });
                        break;
                    }
                }
            }
            return Fill(hits.OrderBy(h => h.distance).ToArray(), results);
        }

        private static bool OverlapCapsuleOne(Collider c, Vector3 a, Vector3 b, float radius)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Mathf.Max(radius, 0.05f)));
            for (int i = 0; i <= steps; i++) if (c.bounds.SqrDistance(Vector3.Lerp(a, b, i / (float)steps)) <= radius * radius) return true;
            return false;
        }

        /// <summary>How far and which way to move the first collider, at that pose, out of the second: the least push out of the boxes' overlap.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // rotationA and rotationB are never read: each box keeps its current orientation and
            // is only shifted to the given position, unlike Unity, which places each collider at
            // the full pose given.
            Bounds a = colliderA.bounds;
            a.center += positionA - colliderA.transform.position;
            Bounds b = colliderB.bounds;
            b.center += positionB - colliderB.transform.position;
            if (!a.Intersects(b)) return false;
            float[] push = { b.max.x - a.min.x, a.max.x - b.min.x, b.max.y - a.min.y, a.max.y - b.min.y, b.max.z - a.min.z, a.max.z - b.min.z };
            Vector3[] ways = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            int least = 0;
            for (int i = 1; i < push.Length; i++) if (push[i] < push[least]) least = i;
            direction = ways[least];
            distance = push[least];
            return distance > 0f;
        }

        /// <summary>Whether two layers' colliders never meet, as the project's physics settings say; every pair meets unless set.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains(layer1 < layer2 ? (layer1, layer2) : (layer2, layer1));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var pair = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore) ignoredLayers.Add(pair); else ignoredLayers.Remove(pair);
        }
        private static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var pair = Pair(collider1, collider2);
            if (ignore) ignored.Add(pair); else ignored.Remove(pair);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Pair(collider1, collider2));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
    }
}
