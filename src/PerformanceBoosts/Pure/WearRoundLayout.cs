// The plain data and the plain decisions behind the far-piece wear round.

using System.Collections.Generic;

namespace PerformanceBoosts.Pure
{
    internal static class Bands
    {
        /// <summary>
        /// Five percent of the line, held between 1 and 4: line 10 gives 1, line 200 gives 4.
        /// </summary>
        internal static float Margin(float line) =>
            System.Math.Max(1f, System.Math.Min(4f, line * 0.05f));

        // Off past the line; once off, back on only a margin inside it.
        internal static bool WantOff(bool isOff, float distance, float line)
        {
            // A zero, negative or NaN line means the band is off, so nothing is ever cut.
            if (!(line > 0f)) { return false; }
            // With line 40 the margin is 2, so a piece goes off past 40 and comes back only at 38
            // or less.
            return isOff ? distance > line - Margin(line) : distance > line;
        }

        internal static float Distance(bool round, float dx, float dy, float dz,
                                       float fx, float fy, float fz, float reach)
        {
            // Round: straight-line distance; otherwise the distance along the direction (fx, fy,
            // fz), either side.
            double sq = round ? System.Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz)
                              : System.Math.Abs((double)dx * fx + (double)dy * fy + (double)dz * fz);
            // A NaN or infinite distance counts as 0, which keeps the piece on.
            if (double.IsNaN(sq) || double.IsInfinity(sq)) { return 0f; }
            return (float)System.Math.Max(0d, sq - (reach > 0f ? reach : 0d));
        }

        internal static bool IsSmall(float size, float smallUnder) =>
            size > 0f && size < smallUnder;

        internal static float LineFor(bool planting, bool plantingsToo,
                                      bool small, float farLine, float smallLine)
        {
            if (planting && !plantingsToo) { return 0f; }
            float l = small && smallLine > 0f ? smallLine : farLine;
            return l > 0f ? l : 0f;
        }

        // whichever of the two limits applying to a piece would cut it down first
        internal static float NearestLine(bool planting, bool plantingsToo,
                                          float farLine, float smallLine)
        {
            if (planting && !plantingsToo) { return 0f; }
            float other = farLine > 0f ? farLine : 0f;
            float small = smallLine > 0f ? smallLine : other;
            // A small line of 0 falls back to the far line; far 0 with small 0 gives 0, meaning no
            // line.
            return other <= 0f ? small : System.Math.Min(other, small);
        }
    }

    // A holding that this mod and other mods can share.
    internal struct Held
    {
        internal int Own;         // the value the game had before this, while Mine
        internal bool Mine;       // the current value is this mod's
        internal bool HandsOff;   // this request has been overridden by someone else

        // The game holds this value; true means this mod takes the holding over.
        internal bool Take(int current, int ours)
        {
            // Once another holder has overridden this request, it is never taken again.
            if (HandsOff) { return false; }
            if (Mine)
            {
                // Someone changed the value while it was held: this mod lets go and keeps its
                // hands off from then on.
                if (current != ours) { Mine = false; HandsOff = true; }
                return false;
            }
            if (current == ours) { return false; }
            Own = current;
            Mine = true;
            return true;
        }

        // This request has ended. True: the game's own value is returned; false: a
        // change made by someone else has been left standing.
        internal bool Give(int current, int ours)
        {
            if (!Mine) { return false; }
            Mine = false;
            // Give returns true only if the value still reads ours; the caller then writes Own
            // back.
            if (current == ours) { return true; }
            HandsOff = true;
            return false;
        }
        /// <summary>
        /// Drops the holding without touching HandsOff.
        /// </summary>
        internal void Forget() { Mine = false; }
    }

    // One of several effects shown on one level, each holding its own preference.
    internal struct Kept
    {
        internal bool Own;   // this effect's preference, saved while it is shown
        internal bool Mine;  // this effect is showing its preference right now

        internal bool Step(bool want, bool current, bool ours, bool? theirsNow, out bool write)
        {
            write = current;
            if (want)
            {
                if (current == ours) { return false; }   // the level already reads ours
                Own = current;
                Mine = true;
                write = ours;
                return true;
            }
            if (!Mine) { return false; }
            Mine = false;
            if (current != ours) { return false; }   // someone else's change; left standing
            // theirsNow wins over the saved preference when another effect reports one.
            bool theirs = theirsNow ?? Own;
            if (theirs == current) { return false; }      // already reads theirs
            write = theirs;
            return true;
        }
    }

    // The frame's chunk of a pass over a count of things.
    internal static class Slicer
    {
        internal static int Budget(int count, int frames, int least, int most)
        {
            if (count <= 0) { return 0; }
            int budget = frames > 0
                ? (int)System.Math.Min(int.MaxValue, ((long)count + frames - 1) / frames)
                : count;
            if (most > 0 && budget > most) { budget = most; }
            // A positive floor keeps a long pass moving even when most or frames would make the
            // step tiny.
            if (budget < least) { budget = least; }   // the floor that ends the pass
            // Never more than count nor below 0, even with a negative least.
            return System.Math.Min(count, System.Math.Max(0, budget));
        }

        // where a new pass starts: the stored cursor when it still lies in the list, and
        // the beginning otherwise.
        internal static int Start(int cursor, int count) =>
            count > 0 && cursor >= 0 && cursor < count ? cursor : 0;

        // one step forward, or back with a negative `step`, around a list of `count`
        internal static int Index(int start, int step, int count)
        {
            if (count <= 0) { return 0; }
            // Kept in long so that start + step cannot overflow; Index(0, -1, 5) gives 4.
            long i = (long)start + step;
            i %= count;
            return (int)(i < 0 ? i + count : i);
        }

        internal static int Next(int start, int taken, int count, out bool wrapped)
        {
            // An empty list counts as one finished pass.
            if (count <= 0) { wrapped = true; return 0; }
            long next = (long)start + System.Math.Max(0, taken);
            // wrapped marks the pass as done: Next(8, 4, 10) gives 2 and wrapped.
            wrapped = next >= count;
            return (int)(next % count);
        }
    }

    // What was last known of one far piece's wear, in seconds. NaN means never.
    internal sealed class WearMark
    {
        internal bool DueNow;               // go out of turn at the next round

        internal int Weather;            // the turn it was computed on last

        internal float X, Y, Z;
        /// <summary>
        /// A piece at the world origin is still placed, so a zero X..Z cannot mean unplaced.
        /// </summary>
        internal bool Placed;                 // X..Z are real, not the initial zero

        internal float LastVisit = float.NaN;   // any turn, for measuring the round
        internal float Gap       = float.NaN;   // roughly the round, from measuring it

        internal float LastReal  = float.NaN;   // last real turn (when it did not skip)
        /// <summary>
        /// The rain repair needs the interval between the last two real turns, so both are kept.
        /// </summary>
        internal float PrevReal  = float.NaN;   // the turn before that (its rain fix)

        internal void SawWeather(int turns) => Weather = turns;

        internal void Place(float x, float y, float z) { X = x; Y = y; Z = z; Placed = true; }
    }

    internal static class WearClock
    {
        internal const float RainEvery = 60f;

        /// <summary>
        /// Owned pieces in an unknown or hard biome, or tied to an event or a biome, keep the
        /// game's pace.
        /// </summary>
        internal static bool KeepsGamePace(bool owner, bool biomeKnown, bool hardBiome,
                                           bool needsEventOrBiome, bool near, bool woken) =>
            near || woken || owner && (!biomeKnown || hardBiome || needsEventOrBiome);

        internal static bool IsYoung(float createTime, float time, bool addPreSnow)
        {
            bool unknown = createTime < 0f;
            // Young means 30 seconds or less since it was made; an unknown time, below 0, is never
            // young.
            return !unknown && !(time - createTime > 30f) && !addPreSnow;
        }

        // A turn passes with nothing to do: the gap it measures is the round.
        internal static void Pass(WearMark mark, float time)
        {
            if (!float.IsNaN(mark.LastVisit))
            {
                float measured = time - mark.LastVisit;
                // A zero or backward gap is not measured.
                if (measured > 0f) { mark.Gap = measured; }
            }
            mark.LastVisit = time;
        }

        // True: the game turns this piece now. False: it has already been done.
        internal static bool Visit(WearMark mark, float time, float round, bool atGamePace)
        {
            if (!float.IsNaN(mark.LastVisit))
            {
                float measured = time - mark.LastVisit;
                if (measured > 0f) { mark.Gap = measured; }
            }
            mark.LastVisit = time;

            bool turn = !(round > 0f)
                     || atGamePace              // the game's own turn
                     || mark.DueNow
                     || float.IsNaN(mark.LastReal)
                     || time < mark.LastReal
                     || time - mark.LastReal >= round;

            if (turn)
            {
                mark.PrevReal = mark.LastReal;
                mark.LastReal = time;
                mark.DueNow = false;
            }
            return turn;
        }

        // The rain counter in step again after a long gap. NaN: the game's turn stands.
        internal static float RainTimer(float time, float before, float after,
                                        float prevReal, float gap)
        {
            if (float.IsNaN(prevReal) || !(gap > 0f) || float.IsNaN(time)) { return float.NaN; }
            // The time owed beyond one round; under half a round there was no long gap to repair.
            float catchUp = time - prevReal - gap;
            if (!(catchUp > gap * 0.5f)) { return float.NaN; }   // not a rain gap
            // Only a turn where the game reset the counter to now is repaired.
            if (after != time) { return float.NaN; }
            if (before != 0f)
            {
                if (!(time - before > RainEvery)) { return float.NaN; }
                // With time 200, before 100 and gap 10, owed is min(200-100-60-5, catchUp) = 35,
                // so the counter is set to 165.
                float owed = System.Math.Min(time - before - RainEvery - gap * 0.5f, catchUp);
                if (!(owed > 0f)) { return float.NaN; }
                float set = time - owed;
                if (!(set > 0f)) { return float.NaN; }
                return set;
            }
            // With no earlier counter, the midpoint of the gap plus half a round; prevReal 100,
            // time 200, gap 20 gives 160.
            float midpoint = (prevReal + time) * 0.5f + gap * 0.5f;
            if (!(midpoint < time) || !(midpoint > 0f)) { return float.NaN; }
            return midpoint;
        }
    }

    // The length a far round is aimed at, remembered across frames.
    internal sealed class RoundMeter
    {
        internal float Typical { get; private set; } = 1f;   // a settled stretch, until a gap is seen
        internal const float Shortest = 5f;

        internal void Observe(float gap)
        {
            // over 120 is one that the game stopped for
            if (gap > 0f && gap < 120f) { Typical += (gap - Typical) * 0.02f; }
        }

        // How long a wake point stays awake.
        internal float WakeFor => System.Math.Max(Shortest, 3f * Typical);
    }

    // The far round's wake points.
    internal sealed class WakeZones
    {
        internal const int Most = 64;
        private struct Zone { internal float X, Y, Z, RadiusSquared, Until; }
        private readonly List<Zone> zones = new List<Zone>();
        private float allUntil = float.NegativeInfinity;

        internal bool HoldsAll(float now) => now <= allUntil;
        internal int Count => zones.Count;

        internal void Wake(float x, float y, float z, float radius, float until) =>
            Wake(x, y, z, radius, until, float.NaN);

        internal void Wake(float x, float y, float z, float radius, float until, float now)
        {
            if (!(radius > 0f)) { return; }                   // NaN falls out too
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsNaN(until)) { return; }
            float radiusSquared = radius * radius;
            for (int i = 0; i < zones.Count; i++)
            {
                Zone zone = zones[i];
                float dx = zone.X - x, dy = zone.Y - y, dz = zone.Z - z;
                // A zone within 2 units that is at least as wide is just extended rather than
                // added.
                if (dx * dx + dy * dy + dz * dz <= 4f && zone.RadiusSquared >= radiusSquared)
                {
                    // one that covers this: it is kept awake as long as this one asks
                    if (until > zone.Until) { zone.Until = until; zones[i] = zone; }
                    return;
                }
            }
            // Expired points are pruned only when the list is full and the current time is known.
            if (zones.Count >= Most && !float.IsNaN(now))
            {
                for (int i = zones.Count - 1; i >= 0; i--)
                {
                    if (zones[i].Until < now) { zones.RemoveAt(i); }
                }
            }
            if (zones.Count >= Most)
            {
                // what expires soonest goes; what it covered is held everywhere until
                // the latest of them lets go
                int soonest = 0;
                float latest = until;
                for (int i = 0; i < zones.Count; i++)
                {
                    if (zones[i].Until < zones[soonest].Until) { soonest = i; }
                    if (zones[i].Until > latest) { latest = zones[i].Until; }
                }
                // If the evicted point could still be live, everything is held until the latest
                // expiry, so no wake is lost.
                if (float.IsNaN(now) || !(zones[soonest].Until < now))
                {
                    if (latest > allUntil) { allUntil = latest; }
                }
                zones.RemoveAt(soonest);
            }
            zones.Add(new Zone { X = x, Y = y, Z = z, RadiusSquared = radiusSquared, Until = until });
        }

        // Whether any live point covers this; expired points are pruned on the way.
        internal bool Holds(float x, float y, float z, float now)
        {
            bool found = false;
            for (int i = zones.Count - 1; i >= 0; i--)
            {
                Zone zone = zones[i];
                // Pruning goes on after a match, so the list shrinks at every call.
                if (zone.Until < now) { zones.RemoveAt(i); continue; }
                if (!found)
                {
                    float dx = zone.X - x, dy = zone.Y - y, dz = zone.Z - z;
                    found = dx * dx + dy * dy + dz * dz <= zone.RadiusSquared;
                }
            }
            return found;
        }

        internal void Clear()
        {
            zones.Clear();
            allUntil = float.NegativeInfinity;
        }
    }
}
