using System.Runtime.CompilerServices;
using UnityEngine;

namespace HouseTrained.Move
{
    // Each tame creature's tracking, kept per instance.
    internal sealed class MoveInfo
    {
        // Stopped short of the player, or stepping back from them.
        internal bool Settled;
        internal bool Backing;
        // The last stop was only the wait in a line.
        internal bool WaitedOnly;
        // When this tame was last seen following, and whom.
        internal float FollowSeenAt = float.NegativeInfinity;
        internal Player Following;
        // The shortest this tame has come to the player, and when.
        internal float NearestToHim = float.PositiveInfinity;
        internal float NearestAt;
        // Where the player was when the tame started waiting for them to move
        // on — NaN while it is not waiting.
        internal Vector3 ApartFrom = new Vector3(float.NaN, float.NaN, float.NaN);
        // The walk toward the player.
        internal readonly Walker Walk = new Walker();
        internal float SightUntil;
        internal bool OutOfSight;
        internal float NextSpotSearch;
        // What it is doing as a stray.
        internal HomeKind Kind;
        internal float KindUntil;
        internal Vector3 Center;
        internal float Area;
        // The spot it is walked toward, how long that lasts, and what it was
        // chosen for.
        internal Vector3 Target;
        internal float TargetUntil;
        /// <summary>
        /// NaN means no spot has been chosen yet.
        /// </summary>
        internal Vector3 TargetFor = new Vector3(float.NaN, float.NaN, float.NaN);
        internal bool Stray;
        internal float CalmSince;
        internal float LastIdleAt = float.NegativeInfinity;
        internal float HomeNearestAt;
        internal float HomeNearest = float.PositiveInfinity;
        // Whether the pen home has been read, and where it is.
        internal bool PenHomeRead;
        internal Vector3 PenHome = new Vector3(float.NaN, float.NaN, float.NaN);
        internal Vector3 NoGroundAt = new Vector3(float.NaN, float.NaN, float.NaN);
        // The walk home.
        internal readonly Walker Home = new Walker();
        internal readonly LogGate Log = new LogGate();
        /// <summary>
        /// Compared with MoveInfos' epoch; a mismatch makes Of clear this state before anyone reads
        /// it.
        /// </summary>
        internal int Epoch;

        // How far ahead of centre this tame reaches, and the scale that figure
        // was taken at.
        private float front = float.NaN;
        private float frontScale = float.NaN;

        internal void Forget()
        {
            Settled = Backing = WaitedOnly = Stray = OutOfSight = PenHomeRead = false;
            Following = null;
            FollowSeenAt = LastIdleAt = float.NegativeInfinity;
            NearestToHim = HomeNearest = float.PositiveInfinity;
            SightUntil = NextSpotSearch = KindUntil = TargetUntil = 0f;
            Kind = HomeKind.None;
            TargetFor = ApartFrom = NoGroundAt = new Vector3(float.NaN, float.NaN, float.NaN);
            Walk.Forget();
            Home.Forget();
            Log.Clear();
        }

        // How far in front of centre this tame reaches, in metres: its known
        // reach, or its colliders where those go further.
        internal float FrontOf(Character tame)
        {
            float scale = tame.transform.localScale.y;
            // The cached reach is kept until the tame's scale changes; the colliders are only read
            // again then.
            if (!float.IsNaN(front) && scale == frontScale) return front;
            frontScale = scale;
            front = Mathf.Max(Tames.Of(tame).ReachNow(tame.transform).Ahead,
                CollidersFront(tame));
            return front;
        }

        // How far the tame's own solid colliders go beyond its centre, measured
        // on the level.
        private static float CollidersFront(Character tame)
        {
            Vector3 centre = tame.transform.position;
            float front = 0f;
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            foreach (Collider collider in tame.GetComponentsInChildren<Collider>())
            {
                // Triggers, disabled colliders and non-solid ones are not part of the body the
                // tame can bump with.
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                if (collider.gameObject.layer == nonsolid) continue;
                Transform owner = collider.transform;
                Vector3 lossy = owner.lossyScale;
                CapsuleCollider capsule = collider as CapsuleCollider;
                if (capsule != null)
                {
                    // The capsule's two end spheres, each reaching its radius
                    // beyond its centre.
                    Vector3 axis = capsule.direction == 0 ? Vector3.right
                        : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    // The radius scales with the larger of the two axes across the capsule, so a
                    // non-uniform scale cannot shrink it.
                    float scaled = capsule.direction == 0
                        ? Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z))
                        : capsule.direction == 1
                            ? Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z))
                            : Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y));
                    float radius = capsule.radius * scaled;
                    // Half the shaft between the two sphere centres; it is clamped at 0 for a
                    // capsule shorter than its diameter.
                    float half = Mathf.Max(capsule.height / 2f - capsule.radius, 0f);
                    front = Mathf.Max(front, Level(owner.TransformPoint(
                        capsule.center + axis * half) - centre) + radius);
                    front = Mathf.Max(front, Level(owner.TransformPoint(
                        capsule.center - axis * half) - centre) + radius);
                    continue;
                }
                SphereCollider sphere = collider as SphereCollider;
                if (sphere != null)
                {
                    float radius = sphere.radius * Mathf.Max(Mathf.Abs(lossy.x),
                        Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                    front = Mathf.Max(front, Level(owner.TransformPoint(sphere.center) - centre)
                        + radius);
                    continue;
                }
                BoxCollider box = collider as BoxCollider;
                if (box != null)
                {
                    // The eight corners.
                    Vector3 half = box.size / 2f;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 local = box.center + new Vector3(
                            (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y,
                            (i & 4) == 0 ? -half.z : half.z);
                        front = Mathf.Max(front, Level(owner.TransformPoint(local) - centre));
                    }
                    continue;
                }
                // Any other collider falls back to its world bounds: the flat distance to their
                // centre plus the flat half-diagonal of the box.
                Bounds bounds = collider.bounds;
                Vector3 extents = bounds.extents;
                front = Mathf.Max(front, Level(bounds.center - centre) + Mathf.Sqrt(
                    extents.x * extents.x + extents.z * extents.z));
            }
            return front;
        }

        private static float Level(Vector3 offset)
        {
            return Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
        }
    }

    internal static class MoveInfos
    {
        /// <summary>
        /// Entries go when their creature is collected, so nothing here keeps a dead tame alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, MoveInfo> Infos =
            new ConditionalWeakTable<Character, MoveInfo>();
        private static int epoch;

        internal static MoveInfo Of(Character creature)
        {
            MoveInfo m = Infos.GetOrCreateValue(creature);
            if (m.Epoch != epoch)
            {
                m.Forget();
                m.Epoch = epoch;
            }
            return m;
        }

        /// <summary>
        /// Bumping the epoch clears every tame lazily, on its next lookup, rather than walking the
        /// whole table.
        /// </summary>
        internal static void ForgetAll() { epoch++; }
    }
}
