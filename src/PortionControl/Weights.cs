using System;
using System.Collections.Generic;

namespace PortionControl
{
    /// <summary>Works out how many items can be taken or moved before someone becomes encumbered.</summary>
    internal static class Weights
    {
        /// <summary>Rounding far smaller than any one item's weight: float error, not weight.</summary>
        private const float RoundingOnly = 0.01f;

        /// <summary>Adds up item weights.</summary>
        private sealed class Sum
        {
            /// <summary>
            /// A field in a small class rather than a local, so every loop below adds up in the
            /// same single-precision way.
            /// </summary>
            internal float Value;
        }

        /// <summary>
        /// Says what the weight of a set of items would be afterwards, if one of them had a different stack size and
        /// another set a few more items in. GetWeight is the game's own per-item calculation (Megingjord, meads and the
        /// world's carry-weight setting count).
        /// </summary>
        internal static float TotalAfter(IList<ItemDrop.ItemData> items, ItemDrop.ItemData changed, int changedStack,
                                         ItemDrop.ItemData added, int addedStack)
        {
            // Each item counts at its own full stack (-1), except changed, which counts at
            // changedStack and drops out at 0 or less, and added, which counts only with at least
            // one. With both null and 0 this is the plain sum.
            Sum sum = new Sum();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == changed)
                {
                    if (changedStack > 0) sum.Value += item.GetWeight(changedStack);
                }
                else
                {
                    sum.Value += item.GetWeight(-1);
                }
            }
            if (added != null && addedStack > 0) sum.Value += added.GetWeight(addedStack);
            return sum.Value;
        }

        /// <summary>
        /// The difference between what the game reports as the set's weight and what this code adds up, so the two can
        /// be kept together from here on.
        /// </summary>
        internal static float Offset(IList<ItemDrop.ItemData> items, float gameTotal) =>
            gameTotal - TotalAfter(items, null, 0, null, 0);

        /// <summary>
        /// How many of a stack can be taken into these items without them being encumbered, or none when nothing fits.
        /// </summary>
        /// <param name="gameTotal">What the game reports these items weigh.</param>
        /// <param name="limit">The carry weight these items have to stay inside.</param>
        internal static int MaxTake(IList<ItemDrop.ItemData> mine, float gameTotal, ItemDrop.ItemData theirs, float limit, float leaveFree)
        {
            if (theirs == null || theirs.m_stack < 1) return 0;

            // How much of the limit the stack is allowed to use.
            float target = limit - Math.Max(0f, leaveFree);

            // An offset under 0.01 is taken as rounding: it is zeroed, and its size is kept as
            // slack added to every check, so rounding can only make the answer smaller. A larger
            // offset is carried into every total as it is.
            float offset = Offset(mine, gameTotal);
            float slack = Math.Abs(offset) < RoundingOnly ? Math.Abs(offset) : 0f;
            // A difference this small is float rounding, not something else being carried.
            if (Math.Abs(offset) < RoundingOnly) offset = 0f;

            float totalNow = TotalAfter(mine, null, 0, null, 0) + offset;
            // Already too heavy before taking anything, so nothing fits.
            if (totalNow + slack > target) return 0;

            int whole = theirs.m_stack;
            float weightOne = theirs.GetWeight(1);
            int amount = whole;
            if (weightOne > 0f)
            {
                // Fits the room left at one item's weight, plus one so the loop below starts at or
                // above the true answer. Room 10 at 0.5 each gives 21; the loop then counts down
                // to the first amount that passes. Weightless items skip the guess and start at
                // the whole stack.
                double guess = Math.Floor((double)(target - totalNow) / weightOne) + 1;
                // The guess only lowers the start, never above the stack; a negative guess becomes
                // 0 and the loop then takes nothing.
                if (!double.IsNaN(guess) && guess < whole) amount = Math.Max(0, (int)guess);
            }

            // Checked from the guess down, with the heaviest way the amount could be put away.
            for (int take = amount; take > 0; take--)
            {
                // Each check takes the heavier of the new stack and each partial stack of the same
                // kind, so the amount stays under the target however the game stores it.
                if (WorstAfterTaking(mine, theirs, take) + offset + slack <= target) return take;
            }
            return 0;
        }

        /// <summary>
        /// How heavy these items would be if some of the stack went into them, working out both ways of putting it
        /// away, as a stack of its own or into a stack of that kind with room, so Max weight can be certain it comes
        /// out under the limit whichever one it is.
        /// </summary>
        internal static float WorstAfterTaking(IList<ItemDrop.ItemData> mine, ItemDrop.ItemData theirs, int take)
        {
            float weight = TotalAfter(mine, null, 0, theirs, take);
            foreach (ItemDrop.ItemData item in mine)
            {
                // A full stack, or one over its size, gets none of the take.
                int space = item.m_shared.m_maxStackSize - item.m_stack;
                if (space <= 0 || !item.IsSameType(theirs)) continue;
                int held = Math.Min(space, take);
                weight = Math.Max(weight, TotalAfter(mine, item, item.m_stack + held, null, 0));
            }
            return weight;
        }

        /// <summary>
        /// How heavy these items would be if some of the stack went into them spread out: stacks of that kind with room
        /// are filled first, in order, and whatever is left becomes a stack of its own.
        /// </summary>
        internal static float TotalAfterSpread(IList<ItemDrop.ItemData> mine, ItemDrop.ItemData theirs, int take)
        {
            Sum sum = new Sum();
            int left = take;
            // Stacks fill in list order, so the result depends on the order of mine; what no stack
            // holds is weighed as a new stack of theirs.
            foreach (ItemDrop.ItemData item in mine)
            {
                int space = item.m_shared.m_maxStackSize - item.m_stack;
                if (left > 0 && space > 0 && item.IsSameType(theirs))
                {
                    int held = Math.Min(space, left);
                    left -= held;
                    sum.Value += item.GetWeight(item.m_stack + held);
                }
                else
                {
                    sum.Value += item.GetWeight(-1);
                }
            }
            if (left > 0) sum.Value += theirs.GetWeight(left);
            return sum.Value;
        }

        /// <summary>
        /// How many of a stack, at most <paramref name="take"/>, can be taken into these items spread out without them
        /// being encumbered.
        /// </summary>
        internal static int FitSpread(IList<ItemDrop.ItemData> mine, float gameTotal, ItemDrop.ItemData theirs, int take, float limit, float leaveFree)
        {
            // Unlike the others this doesn't check take or the stack size; a take of 0 or below
            // comes back unchanged.
            if (theirs == null) return 0;

            float target = limit - Math.Max(0f, leaveFree);
            float offset = Offset(mine, gameTotal);
            float slack = 0f;
            if (Math.Abs(offset) < RoundingOnly)
            {
                slack = Math.Abs(offset);
                offset = 0f;
            }

            // One less each time until the spread fits.
            while (take > 0 && TotalAfterSpread(mine, theirs, take) + offset + slack > target) take--;

            return take;
        }

        /// <summary>
        /// How many of a stack can be taken, at most <paramref name="cap"/> of it, spread out as
        /// <see cref="TotalAfterSpread"/> puts it away, without these items being encumbered.
        /// </summary>
        internal static int MostSpread(IList<ItemDrop.ItemData> mine, float gameTotal, ItemDrop.ItemData theirs, int cap, float limit, float leaveFree)
        {
            if (theirs == null || cap < 1 || theirs.m_stack < 1) return 0;

            float target = limit - Math.Max(0f, leaveFree);
            float offset = Offset(mine, gameTotal);
            float slack = Math.Abs(offset) < RoundingOnly ? Math.Abs(offset) : 0f;
            if (Math.Abs(offset) < RoundingOnly) offset = 0f;

            float totalNow = TotalAfter(mine, null, 0, null, 0) + offset;
            if (totalNow + slack > target) return 0;

            // Never more than cap or the stack; the guess can only lower it further, as in
            // MaxTake.
            int amount = Math.Min(cap, theirs.m_stack);
            float weightOne = theirs.GetWeight(1);
            if (weightOne > 0f)
            {
                double guess = Math.Floor((double)(target - totalNow) / weightOne) + 1;
                if (!double.IsNaN(guess) && guess < amount) amount = Math.Max(0, (int)guess);
            }

            return FitSpread(mine, gameTotal, theirs, amount, limit, leaveFree);
        }

        /// <summary>
        /// The fewest of a stack that has to come out of these items for them not to be encumbered any more, or none
        /// when they aren't encumbered or even the whole stack isn't enough.
        /// </summary>
        internal static int JustEnough(IList<ItemDrop.ItemData> mine, float gameTotal, ItemDrop.ItemData ours, float limit, float leaveFree)
        {
            // Only a stack actually among mine can be put down from them.
            if (ours == null || ours.m_stack < 1 || !mine.Contains(ours)) return 0;

            float target = limit - Math.Max(0f, leaveFree);
            float offset = Offset(mine, gameTotal);
            float slack = Math.Abs(offset) < RoundingOnly ? Math.Abs(offset) : 0f;
            if (Math.Abs(offset) < RoundingOnly) offset = 0f;

            float totalNow = TotalAfter(mine, null, 0, null, 0) + offset;
            // Not encumbered, so there is nothing to put down.
            if (totalNow + slack <= target) return 0;

            int whole = ours.m_stack;
            float weightOne = ours.GetWeight(1);
            int left = 1;
            if (weightOne > 0f)
            {
                // A close guess at the fewest to put down, a little under it.
                double guess = Math.Ceiling((double)(totalNow - target) / weightOne) - 1;
                // Starts at 1 when the guess is 1 or less, and never above the whole stack.
                if (!double.IsNaN(guess) && guess > 1) left = (int)Math.Min(whole, guess);
            }
            // Goes down from the guess while one fewer still does.
            while (left > 1 && Fine(mine, ours, whole - (left - 1), offset, slack, target)) left--;
            // Then up from there until it does, at most the whole stack.
            for (int put = left; put <= whole; put++)
            {
                // Putting down put leaves whole - put in the stack; at put = whole the stack drops
                // out entirely.
                if (Fine(mine, ours, whole - put, offset, slack, target)) return put;
            }

            // Even the whole stack isn't enough to get under the target.
            return 0;
        }

        /// <summary>Tells whether putting a stack down to a given number of items is light enough for these items.</summary>
        private static bool Fine(IList<ItemDrop.ItemData> mine, ItemDrop.ItemData ours, int left, float offset, float slack, float target) =>
            TotalAfter(mine, ours, left, null, 0) + offset + slack <= target;
    }
}
