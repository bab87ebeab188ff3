using System.Collections.Generic;

namespace SousChef
{
    /// <summary>One slot's record and its conversion: plain data.</summary>
    internal struct SlotState
    {
        internal string Item;
        internal float CookedTime;
        internal Cook State;
        internal float CookTime;
        internal string CookedItem;

        /// <summary>
        /// Without a positive cook time and a cooked item, neither burning nor finishing can be
        /// worked out.
        /// </summary>
        internal bool HasConversion => CookTime > 0f && !string.IsNullOrEmpty(CookedItem);
    }

    /// <summary>One slot's line in the plan: which slot, what to expect in it, what to spawn.</summary>
    internal struct Planned
    {
        internal int Slot;
        internal string Spawn;
        internal bool Cooked;
        /// <summary>
        /// The item expected in the slot when it is taken out; Spawn may differ when it is still
        /// cooking.
        /// </summary>
        internal string Expect;

        internal Planned(int slot, string expect, string spawn, bool cooked)
        {
            Slot = slot;
            Expect = expect;
            Spawn = spawn;
            Cooked = cooked;
        }
    }

    internal static class EjectRules
    {
        /// <summary>
        /// The slots to take out before the fire's tick: those that would burn within
        /// <paramref name="delta"/>, a cooking one as its cooked item. Taken as a batch, the cooked
        /// slots of any batch touched go with them.
        /// </summary>
        internal static List<Planned> BeforeTick(IReadOnlyList<SlotState> slots, int count,
                                                 float delta, bool lit, EjectChoice choice)
        {
            var planned = new List<Planned>();
            // Nothing is planned when ejection is off, the item can't burn, the fire is out, or no
            // time passes.
            if (choice.Mode == EjectMode.Off || !choice.CanBurn || !lit || delta <= 0f)
                return planned;

            // Only the game's own count of slots.
            int last = System.Math.Min(count, slots.Count);
            for (int i = 0; i < last; i++)
            {
                var slot = slots[i];
                // Only slots that would burn within this tick are taken out early.
                if (!slot.HasConversion || !WouldBurn(slot, delta))
                    continue;

                if (slot.State == Cook.Cooked)
                {
                    planned.Add(new Planned(i, slot.Item, slot.Item, true));
                }
                else if (slot.State == Cook.Cooking)
                {
                    // A cooking slot about to burn comes out already cooked.
                    planned.Add(new Planned(i, slot.Item, slot.CookedItem, true));
                }
            }

            // In batch mode the cooked slots of any batch with a planned slot come out with it;
            // Has keeps them unique.
            if (planned.Count > 0 && choice.Mode == EjectMode.AsABatch)
            {
                foreach (var batch in Batches(slots, last, choice))
                {
                    bool about = false;
                    foreach (int index in batch)
                        about |= Has(planned, index);
                    if (!about)
                        continue;

                    foreach (int index in batch)
                        if (slots[index].State == Cook.Cooked && !Has(planned, index))
                            planned.Add(new Planned(index, slots[index].Item, slots[index].Item, true));
                }
            }

            return planned;
        }

        /// <summary>
        /// The slots to take out after the fire's tick: everything past the game's count, then, if
        /// asked, the burned ones, and the cooked ones: all at once, or each batch when it is done
        /// or one of its slots is within the margin of burning.
        /// </summary>
        internal static List<Planned> AfterTick(IReadOnlyList<SlotState> slots, int count, EjectChoice choice)
        {
            var planned = new List<Planned>();
            // Slots beyond the game's count are taken out whatever the mode.
            for (int i = System.Math.Max(0, count); i < slots.Count; i++)
            {
                if (slots[i].State != Cook.Empty)
                    planned.Add(new Planned(i, slots[i].Item, slots[i].Item, false));
            }

            if (choice.Mode == EjectMode.Off)
                return planned;

            // Only the game's own count of slots.
            int last = System.Math.Min(count, slots.Count);
            if (choice.BurnedToo)
            {
                for (int i = 0; i < last; i++)
                    if (slots[i].State == Cook.Burned)
                        planned.Add(new Planned(i, slots[i].Item, slots[i].Item, false));
            }

            if (choice.Mode == EjectMode.AtOnce)
            {
                for (int i = 0; i < last; i++)
                    if (slots[i].State == Cook.Cooked)
                        planned.Add(new Planned(i, slots[i].Item, slots[i].Item, true));
                return planned;
            }

            foreach (var batch in Batches(slots, last, choice))
            {
                bool done = true, about = false;
                foreach (int index in batch)
                {
                    var slot = slots[index];
                    done &= slot.State == Cook.Cooked;
                    // Twice the cook time is where burning starts, so this is the time left before
                    // it. For example cook time 10, cooked 17, margin 5 gives 3, within the
                    // margin.
                    about |= choice.CanBurn && slot.State == Cook.Cooked
                        && 2f * slot.CookTime - slot.CookedTime <= choice.Margin;
                }

                // A batch goes out when all its slots are cooked, or one is near burning; it takes
                // only the cooked ones.
                if (!done && !about)
                    continue;

                foreach (int index in batch)
                    if (slots[index].State == Cook.Cooked)
                        planned.Add(new Planned(index, slots[index].Item, slots[index].Item, true));
            }

            return planned;
        }

        /// <summary>
        /// The cooking and cooked slots with a conversion, earliest finish first, grouped: all in one
        /// batch, or split where the gap between finishes exceeds the window.
        /// </summary>
        internal static List<List<int>> Batches(IReadOnlyList<SlotState> slots, int last, EjectChoice choice)
        {
            var timed = new List<int>();
            for (int i = 0; i < last; i++)
            {
                var slot = slots[i];
                if ((slot.State == Cook.Cooking || slot.State == Cook.Cooked) && slot.HasConversion)
                    timed.Add(i);
            }
            timed.Sort((a, b) =>
            {
                int left = Finish(slots[a]).CompareTo(Finish(slots[b]));
                // Equal finish times fall back to slot order, so the grouping is stable.
                return left == 0 ? a.CompareTo(b) : left;
            });

            var groups = new List<List<int>>();
            List<int> group = null;
            float previous = 0f;
            foreach (int index in timed)
            {
                float at = Finish(slots[index]);
                // The gap is measured from the previous slot, not the first. For example finishes
                // 0, 3 and 6 with window 4 stay in one group.
                if (group == null || (choice.Batch == BatchKind.FinishingTogether && at - previous > choice.Window))
                {
                    group = new List<int>();
                    groups.Add(group);
                }
                group.Add(index);
                previous = at;
            }
            return groups;
        }

        /// <summary>The time left until the slot is cooked.</summary>
        internal static float Finish(SlotState slot) => slot.CookTime - slot.CookedTime;

        /// <summary>
        /// Whether another <paramref name="delta"/> of cooking would take the slot past twice its
        /// cook time, where it burns.
        /// </summary>
        internal static bool WouldBurn(SlotState slot, float delta) =>
            slot.CookedTime + delta > slot.CookTime * 2f;

        private static bool Has(List<Planned> planned, int slot)
        {
            foreach (var one in planned)
                if (one.Slot == slot)
                    return true;
            return false;
        }
    }
}
