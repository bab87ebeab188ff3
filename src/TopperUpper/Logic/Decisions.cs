using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>
    /// Whether the time between the last run and now lies within the given
    /// number of seconds, either way. An entry holding no time at all answers
    /// with <paramref name="unsetCountsNoTime"/>.
    /// </summary>
    internal static class CatchUp
    {
        /// <summary>
        /// Ticks are 100-nanosecond units, so a gap of 25,000,000 ticks is 2.5 seconds; Abs lets a
        /// clock that ran backwards count as well.
        /// </summary>
        internal static bool Done(long lastTicks, long nowTicks, double withinSeconds, bool unsetCountsNoTime)
        {
            // Zero is taken as never having run, not as a real time, so the caller chooses how an
            // unset entry is read.
            if (lastTicks == 0)
                return unsetCountsNoTime;
            return System.Math.Abs((nowTicks - lastTicks) / (double)System.TimeSpan.TicksPerSecond) <= withinSeconds;
        }
    }

    /// <summary>
    /// Remembers offers of a product for a short while. Pending asks how many
    /// of a product were noted inside the window; Forget drops the ones that
    /// have timed out, and any noted at a time later than now.
    /// </summary>
    internal sealed class Taps
    {
        /// <summary>
        /// Entries are kept in the order noted; the same product may appear many times and every
        /// entry counts.
        /// </summary>
        private readonly List<(string product, int count, float at)> taps = new List<(string product, int count, float at)>();

        internal void Note(string product, int count, float at)
        {
            taps.Add((product, count, at));
        }

        internal int Pending(string product, float now, float window)
        {
            var count = 0;
            foreach (var (name, amount, at) in taps)
                if (name == product && now - at < window && now >= at)
                    count += amount;
            return count;
        }

        internal void Forget(float now, float window)
        {
            // Uses the same two tests as Pending, so whatever is dropped here could no longer have
            // been counted.
            taps.RemoveAll(tap => now - tap.at >= window || now < tap.at);
        }

        internal void Clear()
        {
            taps.Clear();
        }
    }

    /// <summary>
    /// The one judgement for whether the Chest-Use piece may move something;
    /// when it can't, a reason is given. No prefab name is looked at.
    /// </summary>
    internal static class ChestUse
    {
        /// <summary>
        /// The order sets which reason wins when several hold; the Obliterator is named even when
        /// changes are not allowed.
        /// </summary>
        internal static string WhyNot(bool mayChange, bool obliterator, bool keptForCraft, bool reserved, bool useReserved)
        {
            if (obliterator) return "the Obliterator";
            if (!mayChange) return "not your game's to change now";
            if (keptForCraft) return "kept for a craft";
            if (reserved && !useReserved) return "reserved";
            return null;
        }
    }

    /// <summary>
    /// Decides what a press of the use key means for a pair of links: nothing
    /// when it is not down or Alt or Ctrl is held, output when the game's alt
    /// use is on, input otherwise.
    /// </summary>
    internal static class LinkPresses
    {
        internal static LinkPress Of(bool useDown, bool altHeld, bool ctrlHeld, bool gameAlt)
        {
            // A held Alt or Ctrl wins over the press, so a modified use key never counts as a link
            // press.
            if (!useDown || altHeld || ctrlHeld)
                return LinkPress.None;
            return gameAlt ? LinkPress.Output : LinkPress.Input;
        }
    }
}
