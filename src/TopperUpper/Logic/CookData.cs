using System;
using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>One cook-station slot: what is in it and how long it has cooked.</summary>
    internal struct CookSlot
    {
        internal string Item;
        internal float Cooked;
        /// <summary>2 is burned, 1 is done, 0 is still cooking.</summary>
        internal int Status;

        internal CookSlot(string item, float cooked, int status)
        {
            Item = item;
            Cooked = cooked;
            Status = status;
        }
    }

    /// <summary>One row of the kind's cook table: a raw thing, what it makes, and how long it cooks for.</summary>
    internal sealed class CookConversion
    {
        internal string From;
        internal string To;
        internal float CookTime;
    }

    /// <summary>The rules for what a cook station does with what it holds.</summary>
    internal static class CookRules
    {
        internal const int NotDone = 0, Done = 1, Burned = 2;
        /// <summary>The slack allowed when comparing cook times.</summary>
        internal const double DoneSlack = 0.01;

        /// <summary>Whether a station cooks, is fed raw things from chests, and has done things taken out.</summary>
        internal static CookRole Role(bool kindSaysCook, int mark, bool hasLinkedInput, bool hasAnyLink, CookFeedFrom from, CookTakeOut takeOut)
        {
            // A station that does not cook gets neither feeding nor take-out, whatever its links
            // say.
            var role = new CookRole { Cooks = FeedMark.IsFed(mark, kindSaysCook) };
            if (!role.Cooks) return role;
            role.FeedsRaw = hasLinkedInput || from == CookFeedFrom.AlsoChestsNearby;
            // Any station fed raw things must also be emptied, or its done things would block the
            // slots.
            role.TakesOut = role.FeedsRaw || hasAnyLink || takeOut == CookTakeOut.EveryCookingStation;
            return role;
        }

        /// <summary>Whether a done thing has anywhere to go: the linked-out chest, being left where it falls, or a chest nearby that takes it.</summary>
        internal static bool HasSomewhere(bool outputLinked, NoOutputChoice none, Func<bool> aChestTakesIt) =>
            outputLinked || none == NoOutputChoice.LeaveWhereTheyFall || (aChestTakesIt != null && aChestTakesIt());

        /// <summary>Whether one slot's done thing may be taken out at all: somewhere for it, or the take-out-on-the-ground choice for when nothing has.</summary>
        internal static bool MayTakeOut(bool somewhere, NowhereToGo nowhere) =>
            somewhere || nowhere == NowhereToGo.TakeItOutOntoTheGround;

        /// <summary>How many slots are taken out: every slot up to the last one that may be taken out. When given, `ontoTheGround` gets, per slot taken, whether it has nowhere to go.</summary>
        internal static int Removals(IList<bool> mayTakeOut, List<bool> ontoTheGround)
        {
            if (mayTakeOut == null) return 0;
            var last = -1;
            for (var i = 0; i < mayTakeOut.Count; i++) if (mayTakeOut[i]) last = i;
            // Slots before the last removable one are taken even when they have nowhere to go, so
            // the later slot can be reached; they go onto the ground.
            for (var i = 0; i <= last; i++) ontoTheGround?.Add(!mayTakeOut[i]);
            return last + 1;
        }

        /// <summary>Whether the last slot may not be taken out.</summary>
        internal static bool HoldsLeftIn(IList<bool> mayTakeOut) =>
            mayTakeOut != null && mayTakeOut.Count > 0 && !mayTakeOut[mayTakeOut.Count - 1];

        /// <summary>
        /// The part is added only when time restarts at now; otherwise the counted time stands.
        /// </summary>
        internal static double CountedAfterError(double counted, double part, bool startTimeAtNow) =>
            startTimeAtNow ? counted + part : counted;

        internal static int FreeSlots(IList<CookSlot> slots)
        {
            var free = 0;
            if (slots == null) return 0;
            foreach (var slot in slots) if (string.IsNullOrEmpty(slot.Item)) free++;
            return free;
        }

        /// <summary>The table row something is the raw or the cooked thing of.</summary>
        internal static CookConversion ConversionOf(IList<CookConversion> conversions, string item)
        {
            if (conversions == null || string.IsNullOrEmpty(item)) return null;
            foreach (var conversion in conversions)
                if (conversion != null && conversion.From == item) return conversion;
            foreach (var conversion in conversions)
                if (conversion != null && conversion.To == item) return conversion;
            return null;
        }

        /// <summary>Whether a thing is fully cooked: the overcooked thing, or the cooked thing of its row.</summary>
        internal static bool IsDone(string item, string overcooked, IList<CookConversion> conversions)
        {
            if (string.IsNullOrEmpty(item)) return false;
            if (overcooked != null && item == overcooked) return true;
            var c = ConversionOf(conversions, item);
            // A raw thing finds its row through From but is not done, because only the To side
            // counts.
            return c != null && item == c.To;
        }

        /// <summary>How many of a station's slots hold something fully cooked.</summary>
        internal static int DoneCount(IList<CookSlot> slots, string overcooked, IList<CookConversion> conversions)
        {
            var done = 0;
            if (slots == null) return 0;
            foreach (var slot in slots) if (IsDone(slot.Item, overcooked, conversions)) done++;
            return done;
        }

        /// <summary>What cooking a slot makes: the overcooked thing, the row's cooked thing, or nothing.</summary>
        internal static string MadeOf(CookSlot slot, string overcooked, IList<CookConversion> conversions)
        {
            if (string.IsNullOrEmpty(slot.Item)) return null;
            if (overcooked != null && slot.Item == overcooked) return overcooked;
            return ConversionOf(conversions, slot.Item)?.To;
        }

        /// <summary>Whether some row makes something that is not done.</summary>
        internal static bool Chained(IList<CookConversion> conversions, string overcooked)
        {
            if (conversions == null) return false;
            foreach (var conversion in conversions)
                if (conversion != null && !string.IsNullOrEmpty(conversion.To) && !IsDone(conversion.To, overcooked, conversions)) return true;
            return false;
        }

        /// <summary>The waits after which each slot that would otherwise overcook within `gap` is dealt with, soonest first, each less `margin` and counted from the one before.</summary>
        internal static List<double> Steps(IList<CookSlot> slots, IList<CookConversion> conversions, bool canOvercook, double gap, double margin)
        {
            var steps = new List<double>();
            // When any row's product is not itself done, cooking goes on past done and these
            // overcook steps are not planned.
            if (slots == null || !canOvercook || gap <= 0 || Chained(conversions, null)) return steps;
            var sorted = new List<(double delta, double at)>();
            foreach (var slot in slots)
            {
                if (string.IsNullOrEmpty(slot.Item) || slot.Status == Burned) continue;
                var c = ConversionOf(conversions, slot.Item);
                if (c == null || c.CookTime <= 0) continue;
                var cookTime = (double)c.CookTime;
                var cooked = (double)slot.Cooked;
                var raw = slot.Item == c.From;
                // This is the point where the slot overcooks: two cook times less what it has
                // already cooked. Example: cook 10, cooked 4 overcooks at 16.
                var at = 2 * cookTime - cooked;
                if (at >= gap) continue;
                // A cooked slot has no done point ahead, so any target beats its delta.
                var delta = raw ? cookTime - cooked : double.NegativeInfinity;
                sorted.Add((delta, at));
            }
            if (sorted.Count == 0) return steps;
            sorted.Sort((a, b) => a.at.CompareTo(b.at));
            var floor = 0.0;
            foreach (var thing in sorted)
            {
                var delta = thing.delta;
                var at = thing.at;
                // A raw slot that gets done before the last planned wait would be handled by that
                // step, so it is skipped.
                if (floor > 0 && delta < floor - DoneSlack) continue;
                var target = at - margin;
                // Waking at or before the slot becomes done would achieve nothing. Example: at 16,
                // margin 2 gives a target of 14, which is kept only if above floor and the delta
                // of 6.
                if (target <= floor || target <= delta + DoneSlack) continue;
                // Each step is relative to the previous one, so the waits add up to absolute
                // targets.
                steps.Add(target - floor);
                floor = target;
            }
            return steps;
        }
    }

    /// <summary>One lane of a station: the input it takes and the product it makes.</summary>
    internal sealed class Lane
    {
        internal string Input;
        internal string Prefab;
        internal string Product;
        internal int UnitsPerProduct = 1;
        internal int ProductsPerBatch = 1;
        internal float PendingUnits;
    }

    /// <summary>What one lane takes of one thing this pass: how many things, and what that comes to in products.</summary>
    internal sealed class Grant
    {
        internal Lane Lane;
        internal string Input;
        internal string Product;
        internal int Amount;
        internal int Products;
        /// <summary>
        /// This uses the lane's pending units as they are now, so it matches Plan only if those
        /// have not changed since.
        /// </summary>
        internal int ProductsOf(int given) => Product != null
            ? FeedRule.ProductsFrom(given, Lane.UnitsPerProduct, Lane.ProductsPerBatch, Lane.PendingUnits)
            : 0;
    }
}
