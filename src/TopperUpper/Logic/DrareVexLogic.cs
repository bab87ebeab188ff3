/*
 * Holds Unity-free logic. Time-span lists are parsed, formatted, merged and measured, and Merge
 * always runs before measuring, so overlapping spans are never counted twice. A retry list and a
 * wait queue track items by reference identity. Fuel and ore room checks decide whether a top-up
 * is due. A round-robin cursor picks due indices within per-call limits. The wind code averages a
 * power formula over a fixed grid of noise values instead of random samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TopperUpper.Logic
{
    internal static class PlayClock
    {
        /// <summary>
        /// The format is "start:end;start:end" in invariant numbers, e.g. "0:10; 20:30" gives two
        /// spans. Blank text succeeds with no spans. Any bad piece (no colon, empty start, end
        /// before start) clears the list and returns false, so callers never see a partial result.
        /// </summary>
        internal static bool TryParse(string text, out List<Span> spans)
        {
            spans = new List<Span>();
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (string piece in text.Split(';'))
            {
                string part = piece.Trim();
                if (part.Length == 0) continue;
                int at = part.IndexOf(':');
                double start, end;
                if (at <= 0 || !TryNumber(part.Substring(0, at), out start) || !TryNumber(part.Substring(at + 1), out end) || end < start)
                {
                    spans.Clear();
                    return false;
                }
                spans.Add(new Span(start, end));
            }
            return true;
        }

        internal static bool TryNumber(string text, out double value)
        {
            // Float style parses "NaN" and "Infinity", so those are rejected explicitly; null text
            // fails to parse.
            return double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        internal static string Format(IList<Span> spans)
        {
            StringBuilder text = new StringBuilder();
            foreach (Span span in spans)
            {
                if (text.Length > 0) text.Append(';');
                // Up to three decimals are written with trailing zeros dropped, so a span from 1.5
                // to 2.0 becomes "1.5:2".
                text.Append(span.Start.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(span.End.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// Spans with End before Start are dropped, and the rest are sorted by Start, then End.
        /// Each span then folds into the previous one when it starts at or before that span's end,
        /// so touching spans join: (0,5),(3,8),(8,9),(12,13) becomes (0,9),(12,13).
        /// </summary>
        internal static List<Span> Merge(IEnumerable<Span> spans)
        {
            List<Span> sorted = new List<Span>();
            foreach (Span span in spans) if (span.End >= span.Start) sorted.Add(span);
            sorted.Sort(delegate (Span a, Span b)
            {
                return a.Start == b.Start ? a.End.CompareTo(b.End) : a.Start.CompareTo(b.Start);
            });
            List<Span> merged = new List<Span>();
            foreach (Span span in sorted)
            {
                if (merged.Count > 0 && span.Start <= merged[merged.Count - 1].End)
                {
                    Span last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = new Span(last.Start, Math.Max(last.End, span.End));
                }
                else
                {
                    merged.Add(span);
                }
            }
            return merged;
        }

        internal static double Overlap(double from, double to, IEnumerable<Span> spans)
        {
            // An empty or reversed window, a NaN bound or a null list gives 0. For example, window
            // 2..10 over (0,5),(3,8) merges to (0,8) and yields 6.
            if (!(to > from) || spans == null) return 0.0;
            double result = 0.0;
            foreach (Span span in Merge(spans))
            {
                double start = Math.Max(from, span.Start);
                double end = Math.Min(to, span.End);
                if (end > start) result += end - start;
            }
            return result;
        }

        /// <summary>
        /// Time after boundary counts in full minus gaps; time before boundary counts only where it
        /// falls inside ownSpans. With from 0, to 100, since 40, gaps (50,60) and ownSpans
        /// (0,10),(30,45), this gives 50 + 20 = 70.
        /// </summary>
        internal static double WithGaps(double from, double to, IList<Span> gaps, double since, IList<Span> ownSpans)
        {
            if (!(to > from)) return 0.0;
            double boundary = Math.Max(from, since);
            double result = 0.0;
            if (to > boundary) result += (to - boundary) - Overlap(boundary, to, gaps);
            if (boundary > from) result += Overlap(from, Math.Min(boundary, to), ownSpans);
            return Math.Max(0.0, result);
        }

        /// <summary>
        /// Kept spans are clipped to now, and spans starting later are dropped. The current session
        /// is added and everything is merged. Then whole spans are taken newest first until
        /// keepPlayed is reached or mostSpans (at least 1) are taken. For (0,10),(20,30), session
        /// 40..50 and keepPlayed 15, the result is (20,30),(40,50), so the total can exceed
        /// keepPlayed.
        /// </summary>
        internal static List<Span> Online(IEnumerable<Span> kept, double sessionStart, double now, double keepPlayed, int mostSpans)
        {
            List<Span> recent = new List<Span>();
            if (kept != null)
            {
                foreach (Span span in kept)
                {
                    if (span.Start <= now) recent.Add(new Span(span.Start, Math.Min(span.End, now)));
                }
            }
            if (sessionStart <= now) recent.Add(new Span(sessionStart, now));
            recent = Merge(recent);
            List<Span> chosen = new List<Span>();
            double played = 0.0;
            for (int i = recent.Count - 1; i >= 0 && chosen.Count < Math.Max(1, mostSpans); i--)
            {
                chosen.Add(recent[i]);
                played += recent[i].Length;
                if (played >= keepPlayed) break;
            }
            chosen.Reverse();
            return chosen;
        }
    }

    /// <summary>
    /// An item is first due Every second after Add, then every Every seconds. Once Most seconds
    /// have passed since Add, Due drops it and reports it in expired.
    /// </summary>
    internal sealed class Retries<T> where T : class
    {
        internal const double Every = 1.0;
        internal const double Most = 60.0;
        private sealed class Entry { internal T Item; internal double Since; internal double Next; }
        private readonly List<Entry> entries = new List<Entry>();

        internal int Count { get { return entries.Count; } }
        internal System.Collections.Generic.IEnumerable<T> Items { get { foreach (Entry entry in entries) yield return entry.Item; } }
        internal bool Contains(T item) { return item != null && entries.Exists(entry => ReferenceEquals(entry.Item, item)); }
        internal void Add(T item, double now)
        {
            if (item == null || Contains(item)) return;
            entries.Add(new Entry { Item = item, Since = now, Next = now + Every });
        }
        internal void Remove(T item) { entries.RemoveAll(entry => ReferenceEquals(entry.Item, item)); }
        internal void Clear() { entries.Clear(); }

        internal List<T> Due(double now, Func<T, bool> alive, List<T> expired)
        {
            List<T> due = new List<T>();
            List<Entry> kept = new List<Entry>(entries.Count);
            foreach (Entry entry in entries)
            {
                // Items that fail alive are dropped before the age check, so they never reach
                // expired.
                if (alive != null && !alive(entry.Item)) continue;
                if (now - entry.Since >= Most)
                {
                    if (expired != null) expired.Add(entry.Item);
                    continue;
                }
                // Next is reset from now rather than from the old Next, so a late call produces
                // one retry, not a burst.
                if (now >= entry.Next) { due.Add(entry.Item); entry.Next = now + Every; }
                kept.Add(entry);
            }
            entries.Clear();
            entries.AddRange(kept);
            return due;
        }
    }

    internal static class Rooms
    {
        internal static int Fire(float fuel, float maxFuel)
        {
            // Counts whole-unit steps until the rounded-up fuel reaches the maximum, capped at
            // 1000. Fuel 2.3 with max 5 steps to 3.3 and 4.3, and ceil(4.3) = 5 stops it at 2.
            // Negative fuel counts as 0.
            int fed = 0;
            float value = Math.Max(0f, fuel);
            while (Math.Ceiling(value) < maxFuel && fed < 1000)
            {
                value = Math.Min(value + 1f, maxFuel);
                fed++;
            }
            return fed;
        }

        internal static int Fuel(float fuel, int maxFuel)
        {
            // Gives 0 when within one unit of full; otherwise the floor of the gap, e.g. fuel 2.3
            // of 5 gives 2.
            return fuel > maxFuel - 1 ? 0 : (int)Math.Floor(maxFuel - Math.Max(0f, fuel));
        }

        internal static int Queue(int queued, int maxOre)
        {
            // A negative queued count counts as 0, and the result is never negative.
            return Math.Max(0, maxOre - Math.Max(0, queued));
        }

        internal static bool LightDue(float fuel, float maxFuel, int room, LightTopUp at)
        {
            // With no room, no mode is due. Any mode other than HalfEmpty or Empty is due whenever
            // room is positive.
            if (room <= 0) return false;
            switch (at)
            {
                case LightTopUp.HalfEmpty: return fuel <= maxFuel * 0.5f;
                case LightTopUp.Empty: return fuel <= 0f;
                default: return true;
            }
        }

        internal static bool StationDue(int room, int capacity, StationTopUp at)
        {
            if (room <= 0) return false;
            // HalfEmpty needs room of at least half the capacity: capacity 10 with room 5 is due,
            // room 4 isn't.
            return at != StationTopUp.HalfEmpty || room * 2 >= capacity;
        }
    }

    /// <summary>
    /// Cursor persists between calls, so each Next resumes where the last one stopped; Pass counts
    /// wraparounds.
    /// </summary>
    internal sealed class Turns
    {
        internal int Cursor { get; private set; }
        internal int Pass { get; private set; }

        internal void Next(int count, Func<int, float> dueOf, float now, int scanCap, int lookBudget, List<int> into, List<int> passes = null)
        {
            into.Clear();
            if (passes != null) passes.Clear();
            if (count <= 0) { Cursor = 0; return; }
            // At most min(scanCap, count) indices are examined, stopping early once lookBudget due
            // ones are found. The wrap at the top of the loop also catches a count that shrank
            // since the last call. With count 5, cursor 3 and scanCap 4, the visits are 3, 4, then
            // 0, 1 on the next pass.
            for (int step = 0; step < scanCap && step < count && into.Count < lookBudget; step++)
            {
                if (Cursor >= count) { Cursor = 0; Pass++; }
                if (dueOf(Cursor) <= now)
                {
                    into.Add(Cursor);
                    if (passes != null) passes.Add(Pass);
                }
                Cursor++;
            }
            // Wrapping here means Cursor is never left at count, and Pass advances as soon as the
            // end is reached.
            if (Cursor >= count) { Cursor = 0; Pass++; }
        }

        internal void Removed(int index)
        {
            // After an earlier index is removed, this keeps Cursor on the same next element;
            // removal at or after Cursor needs no shift.
            if (index < Cursor) Cursor--;
        }

        internal void Reset()
        {
            Cursor = 0;
            Pass = 0;
        }
    }

    internal sealed class Wants<T> where T : class
    {
        private sealed class Want { internal T Item; internal int Pass; internal float At; internal float Key; internal long Order; }
        private readonly List<Want> wants = new List<Want>();
        /// <summary>
        /// This counter only grows and breaks ties between equal keys by insertion order.
        /// </summary>
        private long added;

        internal int Count { get { return wants.Count; } }

        internal bool Has(T item)
        {
            return wants.FindIndex(each => ReferenceEquals(each.Item, item)) >= 0;
        }

        internal void Add(T item, int pass, float now, float key)
        {
            int existing = wants.FindIndex(each => ReferenceEquals(each.Item, item));
            // Re-adding an item only updates its key; its original pass, time and order are kept.
            if (existing >= 0) { wants[existing].Key = key; return; }
            wants.Add(new Want { Item = item, Pass = pass, At = now, Key = key, Order = added++ });
        }

        internal T Take(int pass, float now, float maxWait)
        {
            int best = -1;
            for (int index = 0; index < wants.Count; index++)
            {
                Want want = wants[index];
                // A want is eligible once the requested pass is later than its own or it has
                // waited maxWait. Among eligible wants the lowest key wins, ties going to the
                // earliest added. A want from pass 2 is skipped by Take(2) until it is old enough,
                // while one from pass 1 is taken.
                if (want.Pass >= pass && now - want.At < maxWait) continue;
                if (best < 0 || want.Key < wants[best].Key || (want.Key == wants[best].Key && want.Order < wants[best].Order)) best = index;
            }
            if (best < 0) return null;
            T item = wants[best].Item;
            wants.RemoveAt(best);
            return item;
        }

        internal void Remove(T item)
        {
            wants.RemoveAll(each => ReferenceEquals(each.Item, item));
        }

        internal void RemoveWhere(Func<T, bool> gone)
        {
            wants.RemoveAll(each => gone(each.Item));
        }

        internal void Clear()
        {
            wants.Clear();
        }
    }

    internal static class WindMath
    {
        internal const int Grid = 12;
        internal static readonly int[] Octaves = { 1, 2, 4, 8 };

        internal static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        internal static float LerpStep(float low, float high, float value)
        {
            // Gives where value falls between low and high, clamped to 0..1, e.g. LerpStep(0.2, 1,
            // 0.6) = 0.5.
            return Clamp01((value - low) / (high - low));
        }

        internal static float Power(float cover, float minWind, float intensity)
        {
            // Cover 0.25, minWind 0.2 and intensity 0.6 give 0.75 × 0.5 = 0.375.
            return (1f - cover) * LerpStep(minWind, 1f, intensity);
        }

        internal static bool ShouldNote(bool catchUpSettled, float noted, float wind, float noticeably)
        {
            // A negative noted value means nothing has been noted yet, so any wind qualifies once
            // catch-up has settled.
            return catchUpSettled && (noted < 0f || Math.Abs(noted - wind) >= noticeably);
        }

        internal static float Intensity(float windMin, float windMax, float x)
        {
            float value = windMin + (windMax - windMin) * Clamp01(x);
            // Maps x from 0..1 onto windMin..windMax, then clamps to 0.05..1.
            return value < 0.05f ? 0.05f : (value > 1f ? 1f : value);
        }

        internal static double OverNoise(Func<float, double> of, int grid = Grid)
        {
            // A grid below 1 is treated as 1. The default grid of 12 makes 12^4 = 20736 calls to
            // the function. Each octave adds its cell-midpoint offset divided by the octave, so
            // noise can fall outside 0..1, and Intensity clamps it.
            int samples = Math.Max(1, grid);
            double total = 0.0;
            long count = 0;
            for (int a = 0; a < samples; a++)
            for (int b = 0; b < samples; b++)
            for (int c = 0; c < samples; c++)
            for (int d = 0; d < samples; d++)
            {
                double noise = 0.5 + (Mid(a, samples) - 0.5) / Octaves[0] + (Mid(b, samples) - 0.5) / Octaves[1]
                             + (Mid(c, samples) - 0.5) / Octaves[2] + (Mid(d, samples) - 0.5) / Octaves[3];
                total += of((float)noise);
                count += 1;
            }
            return total / count;
        }

        private static double Mid(int i, int n)
        {
            // Gives the centre of cell i of n, e.g. i 0 of 4 gives 0.125.
            return (i + 0.5) / n;
        }

        internal static float BiomeAverage(IList<WindWeather> weathers, float cover, float minWind, int grid = Grid)
        {
            double total = 0.0;
            double weight = 0.0;
            if (weathers != null)
            {
                foreach (WindWeather each in weathers)
                {
                    // Weathers whose weight is zero, negative or NaN are skipped. If none remain,
                    // the result is NaN rather than 0.
                    if (!(each.Weight > 0f)) continue;
                    double fraction = OverNoise(x => Power(cover, minWind, Intensity(each.WindMin, each.WindMax, x)), grid);
                    total += each.Weight * fraction;
                    weight += each.Weight;
                }
            }
            return weight > 0.0 ? (float)(total / weight) : float.NaN;
        }
    }
}
