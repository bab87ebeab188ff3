using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Paths
{
    /// <summary>The rules that need no running game: what counts as a hazard (Kind, TrapKind, Counts), where
    /// its marks go (MarkBox, Reaches), which navmesh areas a search may use (MaskFor), how near a path comes
    /// to a hazard (NearPath), and which of the searched paths a tame takes (Accept, Choose).</summary>
    internal static class PathRules
    {
        internal const int WideArea = 28;           // the navmesh areas our marks use, widest first
        internal const int HalfArea = 29;
        internal const int TouchArea = 30;
        /// <summary>
        /// Bits 28, 29 and 30 together, matching the three areas above.
        /// </summary>
        internal const int AllMarks = 1879048192;     // the bits of all three mark areas
        internal const int EveryArea = -1;            // every navmesh area
        /// <summary>How many area masks Choose tries, strictest first (MaskFor).</summary>
        internal const int Levels = 3;
        /// <summary>
        /// Extra distance allowed between the ends of a searched path and the game's.
        /// </summary>
        internal const float EndsSlack = 3f;
        /// <summary>How far below a hazard's bottom its mark reaches, and how far above a liquid's surface a
        /// mark stays (MarkBox).</summary>
        internal const float BelowSlack = 0.3f;
        internal const float LiquidClear = 0.5f;
        internal const float ReachSlack = 0.5f;
        internal const float ReachedWithin = 1;
        internal const float FloorRise = 1, FloorSlope = 0.6f;
        internal const float RememberFor = 5, RememberWithin = 1.5f;

        /// <summary>The navmesh areas a search at this level may use: level 0 keeps off every mark, level 1
        /// allows the widest, level 2 all but the narrowest, and past that everything.</summary>
        internal static int MaskFor(int level)
        {
            switch (level)
            {
                case 0: return ~AllMarks;
                case 1: return ~(1 << HalfArea | 1 << TouchArea);
                case 2: return ~(1 << TouchArea);
                default: return EveryArea;
            }
        }

        /// <summary>How far a mark in this area reaches past its hazard: the hazard's reach, plus the whole
        /// margin for the widest area and half of it for the middle one.</summary>
        internal static float Widening(int area, float reach, float margin)
        {
            var keep = System.Math.Max(0f, reach);
            var pad = System.Math.Max(0f, margin);
            switch (area)
            {
                case WideArea: return keep + pad;
                case HalfArea: return keep + pad / 2;
                default: return keep;
            }
        }

        /// <summary>What kind of hazard an area of effect is: none unless it hurts characters, and one that
        /// isn't set off must hit again and again and not wear out; spikes when it does physical damage,
        /// otherwise fire.</summary>
        internal static HazardKind Kind(bool hitsCharacters, bool triggers, float interval, float lifetime, float damage, float blunt, float slash, float pierce,
            float chop, float pickaxe, float fire, float frost, float lightning, float poison, float spirit)
        {
            // Negative values are clamped, so one negative type can't cancel another; for example
            // blunt 5 and fire -3 still give physical 5 and elemental 0.
            var physical = System.Math.Max(0f, damage) + System.Math.Max(0f, blunt) + System.Math.Max(0f, slash) + System.Math.Max(0f, pierce)
                + System.Math.Max(0f, chop) + System.Math.Max(0f, pickaxe);
            var elemental = System.Math.Max(0f, fire) + System.Math.Max(0f, frost) + System.Math.Max(0f, lightning) + System.Math.Max(0f, poison)
                + System.Math.Max(0f, spirit);
            if (!hitsCharacters || (!(physical > 0) && !(elemental > 0))) return HazardKind.None;
            // An effect that isn't set off by touch must repeat (interval above 0) and never
            // expire (lifetime not above 0); anything else, such as a one-shot blast, is no
            // hazard. Written with ! so NaN values count as not positive.
            if (!triggers && (!(interval > 0) || lifetime > 0)) return HazardKind.None;
            return physical > 0 ? HazardKind.Spikes : HazardKind.Fire;
        }

        internal static HazardKind TrapKind(bool setOffByCreatures, bool armed)
        {
            return setOffByCreatures && armed ? HazardKind.Trap : HazardKind.None;
        }

        /// <summary>Whether a hazard of this kind is avoided: its kind is switched on, and it's the player's
        /// own piece unless any piece counts.</summary>
        internal static bool Counts(HazardKind kind, bool placedByPlayer, bool spikes, bool traps, bool fires, bool anyPiece)
        {
            bool wanted;
            switch (kind)
            {
                case HazardKind.Spikes: wanted = spikes; break;
                case HazardKind.Fire: wanted = fires; break;
                case HazardKind.Trap: wanted = traps; break;
                default: return false;
            }
            return wanted && (anyPiece || placedByPlayer);
        }

        internal static bool Decide(bool on, bool tamed, bool ridden, bool flying, bool chosen, bool fighting, bool alsoFighting)
        {
            // A tame in a fight still gets detoured only when the fighting option is also on.
            return on && tamed && !ridden && !flying && chosen && (!fighting || alsoFighting);
        }

        internal static bool Marked(int agentAreaMask, bool tameSeen)
        {
            // Only agent types that walk every area are counted as marked, since a narrower mask
            // would already be leaving areas out.
            return agentAreaMask == EveryArea && tameSeen;
        }

        /// <summary>A point in the footprint's own frame: centred on it, its Yaw undone.</summary>
        internal static void ToLocal(Footprint f, float x, float z, out float lx, out float lz)
        {
            var dx = x - f.Center.x;
            var dz = z - f.Center.z;
            // Rotating by the positive yaw here undoes it; for example yaw 90 takes a point 1 m
            // along world x to local z -1.
            var yaw = f.Yaw * Mathf.Deg2Rad;
            var cos = (float) System.Math.Cos(yaw);
            var sin = (float) System.Math.Sin(yaw);
            lx = dx * cos - dz * sin;
            lz = dx * sin + dz * cos;
        }

        internal static float DistanceTo(Footprint f, float x, float z)
        {
            float lx, lz;
            ToLocal(f, x, z, out lx, out lz);
            return BoxDistance(lx, lz, f.HalfX, f.HalfZ);
        }

        /// <summary>The box a hazard's mark fills: widened on both sides, down below its bottom by the given
        /// height plus BelowSlack but no lower than LiquidClear above a liquid, up to its top. False when
        /// nothing is left of it.</summary>
        internal static bool MarkBox(Footprint f, float widen, float height, out Vector3 center, out Vector3 size)
        {
            var pad = System.Math.Max(0f, widen);
            var down = System.Math.Max(0f, height);
            // For example a bottom of 10 with height 2 reaches down to 7.7, unless a liquid at 8
            // holds it at 8.5.
            var bottom = f.Bottom - down - BelowSlack;
            var top = f.Top;
            // A liquid height of negative infinity or NaN means no liquid.
            if (!float.IsNegativeInfinity(f.Liquid) && !float.IsNaN(f.Liquid)) bottom = System.Math.Max(bottom, f.Liquid + LiquidClear);
            center = new Vector3(f.Center.x, (bottom + top) / 2, f.Center.z);
            size = new Vector3(2 * (f.HalfX + pad), System.Math.Max(0f, top - bottom), 2 * (f.HalfZ + pad));
            // The size is clamped to 0 but the false result still tells the caller not to use a
            // box cut away entirely by the liquid.
            return top > bottom;
        }

        /// <summary>Whether a widened footprint's bounds reach a square of the given half size.</summary>
        internal static bool Reaches(Footprint f, float widen, float squareX, float squareZ, float half)
        {
            var yaw = f.Yaw * Mathf.Deg2Rad;
            var cos = System.Math.Abs((float) System.Math.Cos(yaw));
            var sin = System.Math.Abs((float) System.Math.Sin(yaw));
            var hx = f.HalfX + System.Math.Max(0f, widen);
            var hz = f.HalfZ + System.Math.Max(0f, widen);
            // The axis-aligned half extents of the rotated box; for example at 90 degrees hx and
            // hz swap.
            var reachX = cos * hx + sin * hz;
            var reachZ = sin * hx + cos * hz;
            return System.Math.Abs(f.Center.x - squareX) <= half + reachX && System.Math.Abs(f.Center.z - squareZ) <= half + reachZ;
        }

        /// <summary>How near a stretch from a to b comes to a footprint; 0 when it crosses it.</summary>
        internal static float SegmentDistance(Footprint f, Vector3 a, Vector3 b)
        {
            float ax, az, bx, bz;
            ToLocal(f, a.x, a.z, out ax, out az);
            ToLocal(f, b.x, b.z, out bx, out bz);
            if (SegmentCrossesBox(ax, az, bx, bz, f.HalfX, f.HalfZ)) return 0;
            // When the stretch misses the box the nearest points are either an end of the stretch
            // against the box or a box corner against the stretch, so these six distances cover
            // every case.
            return System.Math.Min(System.Math.Min(System.Math.Min(System.Math.Min(System.Math.Min(BoxDistance(ax, az, f.HalfX, f.HalfZ), BoxDistance(bx, bz, f.HalfX, f.HalfZ)),
                PointToSegment(f.HalfX, f.HalfZ, ax, az, bx, bz)), PointToSegment(-f.HalfX, f.HalfZ, ax, az, bx, bz)),
                PointToSegment(f.HalfX, -f.HalfZ, ax, az, bx, bz)), PointToSegment(-f.HalfX, -f.HalfZ, ax, az, bx, bz));
        }

        /// <summary>Whether a path, starting from <paramref name="from"/>, comes within
        /// <paramref name="within"/> of any of the footprints.</summary>
        internal static bool NearPath(Vector3 from, IList<Vector3> path, IList<Footprint> hazards, float within)
        {
            if (hazards == null || hazards.Count == 0 || path == null) return false;
            for (var h = 0; h < hazards.Count; h++)
            {
                var f = hazards[h];
                var before = from;
                if (DistanceTo(f, from.x, from.z) <= within) return true;
                // A cheap circle test around the box skips most stretches before the exact segment
                // distance is computed.
                var radius = (float) System.Math.Sqrt(f.HalfX * f.HalfX + f.HalfZ * f.HalfZ) + within;
                for (var i = 0; i < path.Count; i++)
                {
                    if (PointToSegment(f.Center.x, f.Center.z, before.x, before.z, path[i].x, path[i].z) > radius) { before = path[i]; continue; }
                    if (SegmentDistance(f, before, path[i]) <= within) return true;
                    before = path[i];
                }
            }
            return false;
        }

        /// <summary>The path's length, walked in order starting from <paramref name="from"/>. 0 where there
        /// is no path at all.</summary>
        internal static float Length(Vector3 from, IList<Vector3> path)
        {
            if (path == null || path.Count == 0) return 0;
            var total = Vector3.Distance(from, path[0]);
            for (var i = 1; i < path.Count; i++) total += Vector3.Distance(path[i - 1], path[i]);
            return total;
        }

        /// <summary>Whether a game path ends where the target's standing point is.</summary>
        internal static bool Reached(IList<Vector3> game, Vector3 snappedTarget)
        {
            return game != null && game.Count > 0 && Vector3.Distance(game[game.Count - 1], snappedTarget) <= ReachedWithin;
        }

        /// <summary>Whether a creature standing at <paramref name="at"/> can still hit the enemy.</summary>
        internal static bool InReach(Vector3 at, Vector3 enemy, float enemyRadius, float attackRange)
        {
            return Vector3.Distance(at, enemy) - System.Math.Max(0f, enemyRadius) < attackRange - ReachSlack;
        }

        /// <summary>Whether a searched path may stand in for the game's: it starts and ends near the game's
        /// ends, is complete where the game's path was, stays in reach of an enemy, is not too much longer,
        /// and joins the game's path at both ends.</summary>
        internal static bool Accept(Vector3 from, IList<Vector3> candidate, PathAnswer answer, IList<Vector3> game, System.Func<Vector3, Vector3, bool> joined, Ends ends)
        {
            if (answer == PathAnswer.Unknown || candidate == null || game == null || candidate.Count == 0 || game.Count == 0) return false;
            var start = candidate[0];
            var done = candidate[candidate.Count - 1];
            var meant = game[game.Count - 1];
            // Both ends are measured against the game's own first and last waypoint.
            if (Vector3.Distance(start, game[0]) > ends.Slack || Vector3.Distance(done, meant) > ends.Slack) return false;
            // If the game's path reached the target, a partial search answer can't replace it.
            if (ends.GameReached && answer != PathAnswer.Complete) return false;
            if (ends.Fighting && !InReach(done, meant, ends.EnemyRadius, ends.AttackRange)) return false;
            // Lengths are measured from the creature's position, so the first stretch counts too.
            if (Length(from, candidate) > Length(from, game) + System.Math.Max(0f, ends.Detour)) return false;
            return joined(game[0], start) && joined(meant, done);
        }

        /// <summary>Asks each level in turn, strictest first, until one is accepted (Accept) that is within
        /// <paramref name="keepMore"/> of the game's own length, and takes the strictest accepted level within
        /// <paramref name="keepMore"/> of the shortest. <paramref name="into"/> gets that path (cleared first);
        /// the level comes back, -1 when none was acceptable.</summary>
        internal static int Choose(System.Func<int, List<Vector3>, PathAnswer> ask, Vector3 from, IList<Vector3> game, System.Func<Vector3, Vector3, bool> joined,
            Ends ends, float keepMore, List<Vector3> into)
        {
            var allowed = System.Math.Max(0f, keepMore);
            var best = Length(from, game);
            var chosen = -1;
            var bestLength = float.PositiveInfinity;
            into.Clear();
            for (var level = 0; level < Levels; level++)
            {
                LevelLength[level] = float.NaN;
                // Once a chosen level is within keepMore of the game's length, looser levels are
                // not asked at all.
                if (chosen >= 0 && LevelLength[chosen] <= best + allowed) continue;
                var ways = LevelWays[level];
                ways.Clear();
                var answer = ask(level, ways);
                if (!Accept(from, ways, answer, game, joined, ends)) continue;
                LevelLength[level] = Length(from, ways);
                bestLength = System.Math.Min(bestLength, LevelLength[level]);
                // Rescanned from the strictest level each time, so a stricter path within keepMore
                // of the new shortest wins over a shorter but looser one.
                for (var i = 0; i <= level; i++) if (!float.IsNaN(LevelLength[i]) && LevelLength[i] <= bestLength + allowed) { chosen = i; break; }
            }
            // Copied out because LevelWays is reused by every call; the lists are static, so
            // Choose is not reentrant.
            if (chosen >= 0) into.AddRange(LevelWays[chosen]);
            return chosen;
        }

        internal static float Slack(float reach, float margin)
        {
            // EndsSlack is added last; for example reach 1 and margin 2 allow 6 m.
            return System.Math.Max(0f, reach) + System.Math.Max(0f, margin) + EndsSlack;
        }

        /// <summary>Whether two paths are the same, within a small tolerance.</summary>
        internal static bool Same(IList<Vector3> a, IList<Vector3> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++) if (Vector3.Distance(a[i], b[i]) > 0.1f) return false;
            return true;
        }

        /// <summary>Whether a path is still what was left, or that with its first waypoint passed.</summary>
        internal static bool StillLeft(IList<Vector3> path, IList<Vector3> left)
        {
            if (Same(path, left)) return true;
            if (path == null || left == null || left.Count != path.Count + 1) return false;
            // The path must equal left with its first waypoint dropped, point by point within 0.1.
            for (var i = 0; i < path.Count; i++) if (Vector3.Distance(path[i], left[i + 1]) > 0.1f) return false;
            return true;
        }

        /// <summary>Whether two points are on one floor: no more rise between them than FloorRise plus
        /// FloorSlope per metre across.</summary>
        internal static bool SameFloor(Vector3 a, Vector3 b)
        {
            var flat = (float) System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
            return System.Math.Abs(a.y - b.y) <= FloorRise + FloorSlope * flat;
        }

        internal static Vector3Int TileOf(float x, float z, int type, float size)
        {
            // Tiles are centred on multiples of size; for example with size 64, x 31.9 is tile 0
            // and x 32 tile 1. The agent type goes in the z slot.
            return new Vector3Int((int) System.Math.Floor((x + size / 2) / size), (int) System.Math.Floor((z + size / 2) / size), type);
        }

        internal static bool BuildAgain(bool holdsMarks, bool typeMarked, bool defenseReaches)
        {
            return holdsMarks || (typeMarked && defenseReaches);
        }

        internal static bool Remembered(Vector3 failedTarget, float failedAt, Vector3 target, float now)
        {
            // A time earlier than the failure, as after a clock reset, is not counted as
            // remembered.
            return !float.IsNaN(failedAt) && now - failedAt < RememberFor && now >= failedAt && Vector3.Distance(failedTarget, target) <= RememberWithin;
        }

        /// <summary>Whether a stretch from a to b crosses the box of half sizes hx, hz around 0, 0 (slab
        /// method).</summary>
        private static bool SegmentCrossesBox(float ax, float az, float bx, float bz, float hx, float hz)
        {
            float t0 = 0, t1 = 1;
            float dx = bx - ax, dz = bz - az;
            return Clip(-dx, ax + hx, ref t0, ref t1) && Clip(dx, hx - ax, ref t0, ref t1) && Clip(-dz, az + hz, ref t0, ref t1) && Clip(dz, hz - az, ref t0, ref t1);
        }

        /// <summary>One bound of the slab test: narrows [t0, t1] to where the stretch is inside this side,
        /// false when nothing is left.</summary>
        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A stretch parallel to this side is inside only if its start already is.
            if (p == 0) return q >= 0;
            var r = q / p;
            // Entering the slab raises t0, leaving it lowers t1; the stretch misses once t0 passes
            // t1.
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }

        private static float BoxDistance(float x, float z, float hx, float hz)
        {
            float dx = System.Math.Max(0f, System.Math.Abs(x) - hx), dz = System.Math.Max(0f, System.Math.Abs(z) - hz);
            return (float) System.Math.Sqrt(dx * dx + dz * dz);
        }

        private static float PointToSegment(float px, float pz, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            var len2 = dx * dx + dz * dz;
            // A zero-length stretch is measured as the point a.
            var t = len2 > 0 ? ((px - ax) * dx + (pz - az) * dz) / len2 : 0f;
            t = System.Math.Max(0f, System.Math.Min(1f, t));
            float cx = ax + t * dx - px, cz = az + t * dz - pz;
            return (float) System.Math.Sqrt(cx * cx + cz * cz);
        }

        internal static readonly int[] MarkOrder = { WideArea, HalfArea, TouchArea };
        /// <summary>
        /// One reusable list per level, so Choose allocates nothing per call.
        /// </summary>
        private static readonly List<Vector3>[] LevelWays = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
        private static readonly float[] LevelLength = new float[Levels];
    }

    /// <summary>An allowance that refills at <c>perSecond</c> up to <c>most</c>. A take that touches
    /// something costs one; one that doesn't only goes through while more than half of it is left.</summary>
    internal sealed class Budget
    {
        internal Budget(float perSecond, float most)
        {
            this.perSecond = System.Math.Max(0f, perSecond);
            this.most = System.Math.Max(0f, most);
            left = this.most;
        }

        internal bool Take(float now, bool touches = true)
        {
            // Refill only when time has moved forward, so a repeated or earlier now never adds
            // allowance.
            if (!float.IsNaN(filledAt) && now > filledAt) left = System.Math.Min(most, left + (now - filledAt) * perSecond);
            if (float.IsNaN(filledAt) || now > filledAt) filledAt = now;
            // For example with most 10, a take that touches needs 1 left, one that doesn't needs
            // 6, so untouched takes always leave half for the ones that touch.
            if (left >= (touches ? 1 : 1 + most / 2)) { left--; return true; }
            return false;
        }

        private readonly float perSecond;
        private readonly float most;
        private float left;
        private float filledAt = float.NaN;
    }
}
