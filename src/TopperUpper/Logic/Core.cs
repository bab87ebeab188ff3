using System;
using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>Holds a taken amount back until we know what it actually was.</summary>
    /// <remarks>
    /// The pile is counted before and after `take`. When `take` returns, the amount it reported stands; when it
    /// throws, what the pile lost between the two counts is the amount. Either way it is capped at `want`, split
    /// over the levels it came out of, and each level's part is handed to `left`.
    /// </remarks>
    internal static class Measure
    {
        internal static int Take(int want, Func<IDictionary<int, int>> count, Func<int> take, Action<int, int> left)
        {
            // A negative want is read as zero, so nothing is ever credited on a bad request.
            want = Math.Max(0, want);
            // A null count reads as an empty pile, so Gone finds nothing lost and Split still has
            // a first level to fall back on.
            var before = count() ?? new Dictionary<int, int>();
            var reported = 0;
            var done = false;
            var arrived = 0;
            try
            {
                // If take throws, done stays false and the finally block measures the loss from
                // the two counts instead; the exception still propagates after left is called.
                reported = take();
                done = true;
            }
            finally
            {
                var after = count() ?? new Dictionary<int, int>();
                // The reported amount is trusted over the counts when take returned. Example: want
                // 5, take reports 7, and the result is 5. With no return, if before {1:4} and
                // after {1:1}, the result is 3.
                arrived = Math.Max(0, Math.Min(want, done ? reported : Gone(before, after)));
                // Each level's part is handed out even when take threw, so callers book what
                // really left the pile.
                foreach (var level in Split(before, after, arrived))
                    left(level.Key, level.Value);
            }
            return arrived;
        }

        /// <summary>What the pile lost between the counts, summed over its levels.</summary>
        private static int Gone(IDictionary<int, int> before, IDictionary<int, int> after)
        {
            var gone = 0;
            foreach (var level in before)
                gone += Math.Max(0, level.Value - Held(after, level.Key));
            return gone;
        }

        /// <summary>Splits a total over the levels it came out of: first what each level lost between the counts, then
        /// the rest of what those levels held, then any other level up to what it held, and whatever is still left
        /// goes to the first level.</summary>
        internal static List<KeyValuePair<int, int>> Split(IDictionary<int, int> before, IDictionary<int, int> after, int total)
        {
            var amounts = new Dictionary<int, int>();
            var order = new List<int>();
            var rest = Math.Max(0, total);
            void Add(int level, int amount)
            {
                if (!amounts.ContainsKey(level)) { amounts[level] = 0; order.Add(level); }
                amounts[level] += amount;
                rest -= amount;
            }
            foreach (var level in before)
            {
                // Levels that gained have a negative difference and are skipped by the check
                // below.
                var gone = Math.Min(rest, level.Value - Held(after, level.Key));
                if (gone > 0) Add(level.Key, gone);
            }
            // This loops over a copy because Add appends to order while it runs.
            foreach (var level in order.ToArray())
            {
                // A level already credited may be topped up to all it held before, not beyond.
                var extra = Math.Min(rest, Held(before, level) - amounts[level]);
                if (extra > 0) Add(level, extra);
            }
            // any level still holding more than it was credited, then the first level for whatever is left
            foreach (var level in before)
            {
                // Example: before {1:2, 2:3}, after the same, total 4. Nothing was lost, so level
                // 1 gets 2 here and level 2 gets 2.
                var extra = Math.Min(rest, level.Value - Held(amounts, level.Key));
                if (extra > 0) Add(level.Key, extra);
            }
            // This only happens when total exceeds everything the levels held, or before is empty;
            // then level 0 takes the rest.
            if (rest > 0)
            {
                var first = 0;
                foreach (var level in before) { first = level.Key; break; }
                Add(first, rest);
            }
            var result = new List<KeyValuePair<int, int>>();
            // The results follow the order in which levels were first credited, not the order of
            // before.
            foreach (var level in order) result.Add(new KeyValuePair<int, int>(level, amounts[level]));
            return result;
        }

        private static int Held(IDictionary<int, int> levels, int level) =>
            levels != null && levels.TryGetValue(level, out var held) ? held : 0;
    }

    /// <summary>Takes care of one thing per game frame, the first caller in the order things run.</summary>
    internal sealed class OnePerFrame
    {
        /// <summary>
        /// This starts at int.MinValue so the first real frame number always wins.
        /// </summary>
        private int last = int.MinValue;

        /// <returns>Whether the frame is this one's — and remembers it, so the rest of the frame are not.</returns>
        internal bool Try(int frame)
        {
            if (frame == last) return false;
            last = frame;
            return true;
        }
    }

    internal static class Hearing
    {
        /// <summary>
        /// Once answered, or off the server, no answer is awaited. In a world it is still awaited
        /// only before the first hello or while the time since it is under answerMayCome.
        /// </summary>
        internal static bool MayStillCome(bool follow, bool onServer, bool inWorld, bool answered, bool helloSaid, float sinceFirstHello, float answerMayCome) =>
            follow && onServer && !answered && (!inWorld || !helloSaid || sinceFirstHello < answerMayCome);

        /// <summary>
        /// A pending state needs a time limit: after pendingAtMost it stops, even if an answer may
        /// still come.
        /// </summary>
        internal static bool Pending(bool settled, bool mine, float sinceLoaded, float pendingAtMost, bool rulesHaveIt, bool mayStillCome) =>
            !settled && mine && sinceLoaded <= pendingAtMost && (rulesHaveIt || mayStillCome);
    }

    /// <summary>A station's feed mark: fed, left alone, or as its kind's switch says.</summary>
    internal static class FeedMark
    {
        internal const int AsKind = 0, Fed = 1, LeftAlone = 2;

        /// <summary>
        /// An explicit mark overrides the kind's switch; only AsKind defers to it.
        /// </summary>
        internal static bool IsFed(int mark, bool kindSaysFed) =>
            mark == Fed || (mark != LeftAlone && kindSaysFed);

        /// <summary>The mark a key press steps to.</summary>
        internal static int Next(int mark, bool kindSaysFed, KeySteps steps)
        {
            // This cycle ignores the kind: Fed goes to LeftAlone, AsKind goes to Fed, and
            // LeftAlone goes to AsKind.
            if (steps == KeySteps.FedLeftAloneAndAsItsKind)
                return mark == Fed ? LeftAlone : (mark == AsKind ? Fed : AsKind);
            // The other mode toggles the effective state: fed goes to LeftAlone, and unfed returns
            // to AsKind when the kind already feeds, otherwise to Fed.
            return IsFed(mark, kindSaysFed) ? LeftAlone : (kindSaysFed ? AsKind : Fed);
        }

        /// <summary>An unknown mark reads as its kind's.</summary>
        internal static int Clean(int mark) => mark == Fed || mark == LeftAlone ? mark : AsKind;
    }

    /// <summary>Where a cook station's new results go: the linked-out chest first, then whichever of the two choices comes once nothing is linked or the linked chest has no room.</summary>
    internal static class OutputChoice
    {
        internal static OutputPlan Decide(int amount, bool hasLinkedOutput, int linkedRoom, NoOutputChoice none, FullOutputChoice full)
        {
            var plan = new OutputPlan();
            amount = Math.Max(0, amount);
            // With no linked output the whole amount follows the none-choice, and full is never
            // consulted.
            if (!hasLinkedOutput) { if (none == NoOutputChoice.PutAwayLikeTheQuickStack) plan.PutAway = amount; else plan.Leave = amount; return plan; }
            // A negative room counts as none. Example: amount 10, room 4 gives 4 into the link and
            // 6 going to the full-choice.
            plan.IntoLinked = Math.Min(amount, Math.Max(0, linkedRoom));
            var rest = amount - plan.IntoLinked;
            if (rest <= 0) return plan;
            switch (full)
            {
                case FullOutputChoice.PutAwayLikeTheQuickStack: plan.PutAway = rest; break;
                // Only this choice pauses; the leftover stays at the station as with the default.
                case FullOutputChoice.StopFeedingTheStation: plan.Leave = rest; plan.Pause = true; break;
                default: plan.Leave = rest; break;
            }
            return plan;
        }

        /// <summary>Whether a linked output with no room stops the station.</summary>
        internal static bool Paused(bool hasLinkedOutput, int linkedRoom, FullOutputChoice full) =>
            hasLinkedOutput && full == FullOutputChoice.StopFeedingTheStation && linkedRoom <= 0;
    }

    /// <summary>What of a put-down amount stays on the ground and what is taken back.</summary>
    internal static class PutBook
    {
        /// <summary>The part of what was asked that the ground holds and has room for.</summary>
        internal static int Part(int asked, int onTheGround, int room) =>
            Math.Max(0, Math.Min(asked, Math.Min(onTheGround, room)));

        internal struct Settled
        {
            /// <summary>What stays on the ground.</summary>
            internal int Leaves;
            /// <summary>What is taken back.</summary>
            internal int TakeBack;
            /// <summary>What else the ground holds beyond what stays.</summary>
            internal int Left;
            /// <summary>Whether nothing else remains on the ground.</summary>
            internal bool Remove;
        }

        /// <summary>`arrived` is what was put down, `onTheGroundNow` what the ground holds now, `stillOurs` whether that is still ours to count.</summary>
        internal static Settled Settle(int arrived, int onTheGroundNow, bool stillOurs)
        {
            arrived = Math.Max(0, arrived);
            // If the ground is no longer ours, everything is taken back. Otherwise only what both
            // arrived and is still there stays. Example: arrived 5, ground 3 gives Leaves 3 and
            // TakeBack 2.
            var leaves = stillOurs ? Math.Min(Math.Max(0, onTheGroundNow), arrived) : 0;
            return new Settled
            {
                Leaves = leaves,
                TakeBack = arrived - leaves,
                Left = stillOurs ? Math.Max(0, onTheGroundNow - leaves) : 0,
                Remove = stillOurs && onTheGroundNow - leaves <= 0 && leaves > 0
            };
        }
    }
}
