using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained
{
    // What counts as a wall, and the ray and overlap questions asked about walls, fences and doors.
    internal static class Walls
    {
        /// <summary>
        /// The layers that every ray, sweep and overlap here tests against.
        /// </summary>
        internal static int PieceMask { get; set; }

        private static readonly Dictionary<Collider, bool> WallColliders = new Dictionary<Collider, bool>();
        private static readonly Dictionary<Rigidbody, bool> CreatureBodies = new Dictionary<Rigidbody, bool>();
        /// <summary>
        /// Shared result buffers: a query finds at most 32 hits, and these calls must never nest,
        /// or one would overwrite another's results.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Overlaps = new Collider[32];

        // The settings version the kept wall answers were taken under.
        private static int keptVersion = int.MinValue;
        /// <summary>
        /// A cap on each cache; once past it the cache is cleared, so destroyed colliders cannot
        /// pile up without end.
        /// </summary>
        private const int MostKept = 8 * 1024;
        /// <summary>
        /// How far the side lines of FenceBetween lie from the centre line, in metres.
        /// </summary>
        private const float FenceSide = 0.5f;


        internal static bool IsWall(Collider collider)
        {
            if (collider == null) return false;
            // Every cached wall answer is dropped when the settings change, since the wall kind
            // setting decides them.
            Forget();

            bool wall;
            if (!WallColliders.TryGetValue(collider, out wall))
            {
                Piece piece = collider.GetComponentInParent<Piece>();
                // With AnyBuildingPiece every piece is a wall; otherwise only pieces a player
                // placed are.
                wall = piece != null && (Settings.Walls.Value == WallKind.AnyBuildingPiece || piece.IsPlacedByPlayer());
                WallColliders[collider] = wall;
            }
            return wall;
        }

        // A creature's own hull.
        internal static bool IsCreature(Collider collider)
        {
            Rigidbody body = collider != null ? collider.attachedRigidbody : null;
            if (body == null) return false;
            bool creature;
            if (!CreatureBodies.TryGetValue(body, out creature))
            {
                // The creature cache is never tied to the settings; it is only cleared once past
                // the cap.
                if (CreatureBodies.Count > MostKept) CreatureBodies.Clear();
                creature = body.GetComponent<Character>() != null;
                CreatureBodies[body] = creature;
            }
            return creature;
        }

        internal static bool Between(Vector3 from, Vector3 to)
        {
            Vector3 way = to - from;
            float distance = way.magnitude;
            // Points under a centimetre apart are never walled off from each other, and no zero
            // direction is handed to the ray.
            if (distance < 0.01f) return false;

            int count = Physics.RaycastNonAlloc(from, way / distance, Hits, distance, PieceMask, QueryTriggerInteraction.Ignore);
            // The count is also kept below the buffer length so it can never read past the buffer.
            for (int i = 0; i < count && i < Hits.Length; i++)
                if (IsWall(Hits[i].collider)) return true;
            return false;
        }

        private static readonly float[] Heights = { 0.3f, 0.9f, 1.5f };

        // The same lines Between asks, at three heights above the ground, none higher than the tallest given.
        internal static bool BetweenSpots(Vector3 from, Vector3 to, float ground, float tallest)
        {
            from.y = ground;
            to.y = ground;

            for (int h = 0; h < Heights.Length; h++)
            {
                // Each height is capped at the tallest, but never below 0.1: with tallest 0.5 the
                // lines are at 0.3, 0.5 and 0.5.
                float lift = Mathf.Min(Heights[h], Mathf.Max(0.1f, tallest));
                if (Between(from + Vector3.up * lift, to + Vector3.up * lift)) return true;
            }
            return false;
        }

        // Whether a pen wall stands between the two spots at any of the look heights.
        internal static bool PenWallBetween(Vector3 from, float fromGround, Vector3 to, float toGround)
        {
            float[] lines = HealRules.LookHeights;
            for (int h = 0; h < lines.Length; h++)
            {
                Vector3 a = new Vector3(from.x, fromGround + lines[h], from.z);
                Vector3 way = new Vector3(to.x, toGround + lines[h], to.z) - a;
                float distance = way.magnitude;
                // A look height where the two ends coincide is skipped, so the other heights still
                // decide.
                if (distance < 0.01f) continue;

                int count = Physics.RaycastNonAlloc(a, way / distance, Hits, distance, PieceMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && i < Hits.Length; i++)
                    if (IsPenWall(Hits[i].collider)) return true;
            }
            return false;
        }

        // A pen wall between the two spots, also on the lines half a metre to either side.
        internal static bool FenceBetween(Vector3 from, float fromGround, Vector3 to, float toGround)
        {
            // The centre line is checked first; the side lines are cast only when it is blocked.
            if (!PenWallBetween(from, fromGround, to, toGround)) return false;
            Vector3 along = to - from;
            along.y = 0f;
            // Ends with no flat distance between them have no sideways, so the centre answer
            // stands.
            if (along.sqrMagnitude < 0.0001f) return true;
            Vector3 aside = new Vector3(-along.z, 0f, along.x).normalized * FenceSide;
            // Both side lines must be blocked too, so a gap at least half a metre to one side
            // means no fence.
            return PenWallBetween(from + aside, fromGround, to + aside, toGround)
                && PenWallBetween(from - aside, fromGround, to - aside, toGround);
        }

        private static readonly Dictionary<Collider, bool> PenColliders = new Dictionary<Collider, bool>();
        private static int penVersion = int.MinValue;

        // A wall whose piece is of a kind that fences a pen.
        internal static bool IsPenWall(Collider collider)
        {
            // A pen wall must be a wall first, so the wall kind setting applies here as well.
            if (!IsWall(collider)) return false;
            // This cache is cleared on a settings change or past the cap, like the wall cache.
            if (penVersion != Settings.Version || PenColliders.Count > MostKept)
            {
                penVersion = Settings.Version;
                PenColliders.Clear();
            }
            bool wall;
            if (!PenColliders.TryGetValue(collider, out wall))
            {
                Piece piece = collider.GetComponentInParent<Piece>();
                wall = piece != null && HealRules.Fences((int)piece.m_usage);
                PenColliders[collider] = wall;
            }
            return wall;
        }

        // Whether an open door stands in the ring of pen walls around a spot.
        internal static bool OpenDoorInRing(Vector3 here, float floor, float reach, int directions)
        {
            // The buffer only grows, and it is reused between calls.
            if (ringMet.Length < directions) ringMet = new float[directions];
            for (int d = 0; d < directions; d++)
            {
                HealRules.Direction(d, directions, out float dx, out float dz);
                ringMet[d] = FirstPenWall(here, floor, new Vector3(dx, 0f, dz), reach);
            }

            DoorsSeen.Clear();
            try
            {
                // Doors are looked for at the middle look height above the floor.
                float lift = floor + HealRules.LookHeights[HealRules.LookHeights.Length / 2];
                for (int d = 0; d < directions; d++)
                {
                    float dx, dz;
                    HealRules.Direction(d, directions, out dx, out dz);
                    float distance = ringMet[d];
                    if (distance >= 0f && OpenDoorNear(new Vector3(here.x + dx * distance, lift, here.z + dz * distance))) return true;

                    // Where this direction found no wall, or one far beyond its neighbours', the door is looked for at the neighbours' middle distance.
                    float before = NearestMet(d, -1, directions);
                    float after = NearestMet(d, 1, directions);
                    // A gap needs a met wall within two directions on both sides; otherwise
                    // nothing can be guessed.
                    if (before < 0f || after < 0f) continue;
                    // A wall that was met and lies no more than 3 m past the farther neighbour is
                    // taken as the ring itself, not a gap.
                    if (distance >= 0f && distance <= Mathf.Max(before, after) + 3f) continue;
                    // The neighbours at 4 and 6 put the guessed doorway 5 m out along this
                    // direction.
                    float gap = (before + after) / 2f;
                    if (OpenDoorNear(new Vector3(here.x + dx * gap, lift, here.z + dz * gap))) return true;
                }
                return false;
            }
            finally { DoorsSeen.Clear(); }
        }

        // The nearest of the neighbouring directions that found a wall, looking out to two directions either way.
        private static float NearestMet(int index, int step, int directions)
        {
            for (int reach = 1; reach <= 2; reach++)
            {
                // The double modulo keeps the index in range for negative steps: index 0, step -1,
                // 16 directions gives 15.
                float at = ringMet[((index + step * reach) % directions + directions) % directions];
                if (at >= 0f) return at;
            }
            return -1f;
        }

        // A small area taken around the given spot, for checking whether the ring finds a door that stands open.
        private static bool OpenDoorNear(Vector3 at)
        {
            int count = Physics.OverlapSphereNonAlloc(at, 3f, Near, PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < Near.Length; i++)
            {
                Door door = Near[i] != null ? Near[i].GetComponentInParent<Door>() : null;
                // Each door is checked once per ring, and only doors counted as walls.
                if (door == null || !DoorsSeen.Add(door) || !IsWall(Near[i])) continue;

                ZNetView view = door.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Any door state other than zero is taken as open.
                if (zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0) return true;
            }
            return false;
        }

        private static readonly HashSet<Door> DoorsSeen = new HashSet<Door>();
        private static readonly Collider[] Near = new Collider[64];

        // The distance to the first pen wall in each direction of the ring, -1 where none was found.
        private static float[] ringMet = new float[HealRules.Directions];

        // The distance to the nearest pen wall along the way, at any of the look heights, -1 where there is none within reach.
        private static float FirstPenWall(Vector3 here, float floor, Vector3 way, float reach)
        {
            // The nearest hit of all heights wins; RaycastNonAlloc gives hits in no set order, so
            // every one is compared.
            float nearest = float.MaxValue;
            foreach (float height in HealRules.LookHeights)
            {
                int count = Physics.RaycastNonAlloc(new Vector3(here.x, floor + height, here.z), way, Hits, reach, PieceMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && i < Hits.Length; i++)
                    if (Hits[i].distance < nearest && IsPenWall(Hits[i].collider)) nearest = Hits[i].distance;
            }
            return nearest < float.MaxValue ? nearest : -1f;
        }

        // The terrain's height under the point, or the given fallback where the game has none.
        internal static float TerrainAt(Vector3 point, float otherwise)
        {
            float height;
            // Without a zone system, or where it finds no ground, the fallback is returned.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out height)) return otherwise;
            return height;
        }

        // A wall ahead of the creature's head, swept along its facing.
        internal static bool AheadOfHead(Vector3 root, Vector3 facing, Reach reach, float distance, float foot)
        {
            facing.y = 0f;
            // A facing with no flat length, or a distance of zero or less, never finds a wall.
            if (facing.sqrMagnitude < 1e-06f || distance <= 0f) return false;
            facing.Normalize();
            HeadCast.Band(reach, foot, out float bottom, out float top, out float radius);
            Vector3 start = root + Vector3.up * bottom;
            Vector3 end = root + Vector3.up * top;
            int count = Physics.CapsuleCastNonAlloc(start, end, radius, facing, Hits, HeadCast.Sweep(distance, radius), PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < Hits.Length; i++)
                if (IsWall(Hits[i].collider)) return true;
            return false;
        }

        // Whether a body of the given size fits at the feet without touching a wall.
        internal static bool Room(Vector3 feet, Vector3 facing, float bodyRadius, float height, float margin)
        {
            facing.y = 0f;
            Quaternion aside = facing.sqrMagnitude > 1e-06f ? Quaternion.LookRotation(facing.normalized) : Quaternion.identity;
            float halfX = bodyRadius + margin;
            // The box starts 0.25 above the feet so the floor under the creature does not count,
            // and stays at least 0.5 tall.
            float low = 0.25f;
            float high = Mathf.Max(0.5f, height - low);
            int count = Physics.OverlapBoxNonAlloc(feet + Vector3.up * (low + high / 2f), new Vector3(halfX, high / 2f, halfX), Overlaps, aside, PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < Overlaps.Length; i++)
                if (IsWall(Overlaps[i])) return false;
            return true;
        }

        // The piece's surface just under the point, and its normal.
        internal static bool FaceUnder(Collider piece, Vector3 point, out Vector3 normal)
        {
            // The ray starts 0.1 above the point and reaches 0.4, so it finds the surface from 0.1
            // above down to 0.3 below.
            bool hit = piece.Raycast(new Ray(point + Vector3.up * 0.1f, Vector3.down), out RaycastHit through, 0.4f);
            normal = hit ? through.normal : Vector3.up;
            return hit;
        }

        // The walls a capsule overlaps, gathered at the front of the shared array.
        internal static int Overlapping(Vector3 bottom, Vector3 top, float radius, out Collider[] found)
        {
            // The walls are packed into the shared Overlaps array, which the next query here
            // overwrites, so they must be used first.
            found = Overlaps;
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, Overlaps, PieceMask, QueryTriggerInteraction.Ignore);
            int kept = 0;
            for (int i = 0; i < count && i < Overlaps.Length; i++)
                if (IsWall(Overlaps[i])) Overlaps[kept++] = Overlaps[i];
            return kept;
        }

        private static void Forget()
        {
            if (keptVersion != Settings.Version || WallColliders.Count > MostKept)
            {
                keptVersion = Settings.Version;
                WallColliders.Clear();
            }
        }
    }

    // Picks a spot to wander to around a centre.
    internal static class WanderPick
    {
        internal static bool Pick(Vector3 center, Vector3 from, Vector3 forward, float range,
            int tries, float margin, Func<float, float, float> random, IWanderWorld world,
            out Vector3 point)
        {
            point = from;
            // The centre is brought to the creature's height, so the candidates lie on a flat ring
            // around it.
            center.y = from.y;
            forward.y = 0f;
            // With no flat facing, world forward is used.
            if (forward.sqrMagnitude < 1e-06f) forward = Vector3.forward;
            forward.Normalize();

            for (int attempt = 0; attempt < tries; attempt++)
            {
                // Each try picks a distance between 70% and 100% of the range, scaled down: full,
                // full, half, half, a quarter and so on.
                float scale = Scale(attempt);
                float angle = random(0f, 360f) * Mathf.Deg2Rad;
                float distance = random(range * 0.7f, range) * scale;
                Vector3 candidate = center + Turn(forward, angle) * distance;

                Vector3 onMesh;
                // The first candidate that passes every check wins; when all fail, point stays at
                // from and the result is false.
                if (!Takes(from, candidate, margin, world, out onMesh)) continue;

                point = onMesh;
                return true;
            }
            return false;
        }

        // Halves the distance every second attempt.
        internal static float Scale(int attempt) => Mathf.Pow(0.5f, attempt / 2);

        // <paramref name="direction" /> turned by the given angle about the up axis.
        internal static Vector3 Turn(Vector3 direction, float radians)
        {
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            // A turn about Y that always leaves y zero: forward (0,0,1) turned by 90 degrees gives
            // (1,0,0).
            return new Vector3(cos * direction.x + sin * direction.z, 0f, -sin * direction.x + cos * direction.z);
        }

        // Whether a candidate is on the mesh, clear, reachable and has room for the head.
        internal static bool Takes(Vector3 from, Vector3 candidate, float margin, IWanderWorld world, out Vector3 onMesh)
        {
            // The cheap checks run first and the path search comes later, so a bad candidate is
            // dropped before the costly query.
            if (!world.Snap(candidate, out onMesh) || !world.Valid(onMesh)) return false;
            Vector3 facing = Level(onMesh - from, Vector3.forward);

            if (!world.Clear(onMesh, facing, margin)) return false;
            Vector3 path;
            if (!world.HavePath(from, onMesh, out path)) return false;

            // The head is tested along the last leg of the path, not along the straight line from
            // the start.
            return world.HeadClear(onMesh, Level(path, facing));
        }

        // The direction flattened and normalized, or the fallback where it has no length.
        internal static Vector3 Level(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            // Written as a negation so a NaN length falls back as well.
            if (!(direction.sqrMagnitude > 1e-06f)) return fallback;
            return direction.normalized;
        }
    }

    // How long a creature has stayed within a small distance of where it was last marked.
    internal sealed class StuckWatch
    {
        private Vector3 mark;
        /// <summary>
        /// NaN means never marked; the first Stuck call then only marks the spot.
        /// </summary>
        private float markedAt = float.NaN;

        internal void Restart(Vector3 position, float now) { mark = position; markedAt = now; }

        internal bool Stuck(Vector3 position, float now, float after)
        {
            // A wait of zero or less turns the check off.
            if (after <= 0f) return false;
            if (float.IsNaN(markedAt)) { Restart(position, now); return false; }

            Vector3 drift = position - mark;
            drift.y = 0f;
            // Moving 0.2 or more across the ground restarts the clock; climbing or falling does
            // not count as moving.
            if (drift.sqrMagnitude >= Least * Least) { Restart(position, now); return false; }
            return now - markedAt >= after;
        }

        internal const float Least = 0.2f;
    }
}
