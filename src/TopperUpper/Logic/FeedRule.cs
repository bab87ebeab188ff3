using System;
using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>Decides which lanes take which things on one station's feeding pass, and writes nothing as it goes: first lane first, within the room, each input's reserve and what the chests can give, and each product's wanted count.</summary>
    internal static class FeedRule
    {
        internal const int Unlimited = int.MaxValue;

        /// <summary>`aboveReserve`/`productsWanted`/`canGive` are asked once per name per pass; `null` for the first two means unlimited, for `canGive` nothing.</summary>
        internal static List<Grant> Plan(int room, IList<Lane> lanes, Func<string, int> aboveReserve, Func<string, int> productsWanted, Func<string, int> canGive, Func<string, bool> never)
        {
            var grants = new List<Grant>();
            if (room <= 0 || lanes == null) return grants;
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            var give = new Dictionary<string, int>(StringComparer.Ordinal);
            var wanted = new Dictionary<string, int>(StringComparer.Ordinal);
            var rest = room;
            foreach (var lane in lanes)
            {
                if (rest <= 0) break;
                if (lane == null || lane.Input == null) continue;
                if (never != null && never(lane.Input)) continue;
                if (!left.ContainsKey(lane.Input))
                {
                    // The limits are read once per name, so lanes sharing an input or product draw
                    // down one shared budget.
                    left[lane.Input] = Math.Max(0, aboveReserve != null ? aboveReserve(lane.Input) : Unlimited);
                    give[lane.Input] = Math.Max(0, canGive != null ? canGive(lane.Input) : 0);
                }
                var amount = Math.Min(rest, Math.Min(left[lane.Input], give[lane.Input]));
                if (lane.Product != null)
                {
                    if (!wanted.ContainsKey(lane.Product)) wanted[lane.Product] = Math.Max(0, productsWanted != null ? productsWanted(lane.Product) : Unlimited);
                    // The product cap applies on top of the room, reserve and chest limits.
                    amount = Math.Min(amount, MostUnits(wanted[lane.Product], lane.UnitsPerProduct, lane.ProductsPerBatch, lane.PendingUnits));
                }
                if (amount <= 0) continue;
                var products = lane.Product != null ? ProductsFrom(amount, lane.UnitsPerProduct, lane.ProductsPerBatch, lane.PendingUnits) : 0;
                grants.Add(new Grant { Lane = lane, Input = lane.Input, Product = lane.Product, Amount = amount, Products = products });
                rest -= amount;
                // Sub keeps Unlimited from being reduced; give has no such case because it is
                // never Unlimited unless canGive says so.
                left[lane.Input] = Sub(left[lane.Input], amount);
                give[lane.Input] -= amount;
                if (lane.Product != null) wanted[lane.Product] = Sub(wanted[lane.Product], products);
            }
            return grants;
        }

        /// <summary>The most units of a lane's input that may go in and still make no more products than are wanted.</summary>
        internal static int MostUnits(int wanted, int unitsPerProduct, int productsPerBatch, float pending)
        {
            if (wanted == Unlimited) return Unlimited;
            var units = Math.Max(1, unitsPerProduct);
            var per = Math.Max(1, productsPerBatch);
            var batches = Math.Max(0, wanted) / per;
            if (batches <= 0) return 0;
            // With one unit per product, each unit starts a batch straight away.
            if (units == 1) return batches;
            var at = Math.Max(0.0, pending);
            // Pending() is a step count (0, 1, 2, …)
            var most = Math.Floor(units * (Pending(at, units) + batches) - at + 1e-6);
            if (most <= 0) return 0;
            return most >= int.MaxValue ? Unlimited : (int)most;
        }

        /// <summary>How many products the given units start, counted from the lane's pending units.</summary>
        internal static int ProductsFrom(int units, int unitsPerProduct, int productsPerBatch, float pending)
        {
            var per = Math.Max(1, unitsPerProduct);
            var batches = Math.Max(1, productsPerBatch);
            if (per == 1) return units * batches;
            var started = Math.Max(0.0, pending);
            // Example: per 3, pending 1 and 5 units gives Pending(6) − Pending(1), which is 2 − 1
            // = 1 batch.
            return (Pending(started + units, per) - Pending(started, per)) * batches;
        }

        internal static int Pending(double units, int unitsPerProduct)
        {
            var per = Math.Max(1, unitsPerProduct);
            // Tiny leftovers count as nothing, and the 1e-6 keeps an exact multiple from rounding
            // up a step.
            return units > 1e-4 ? (int)Math.Ceiling(units / per - 1e-6) : 0;
        }

        /// <summary>What a count holds above its `reserve`; unlimited when there is no reserve.</summary>
        internal static int AboveReserve(int count, int? reserve) => reserve == null ? Unlimited : Math.Max(0, count - reserve.Value);

        /// <summary>
        /// Example: maximum 10 with 7 counted leaves 3 wanted; a count above the maximum gives 0.
        /// </summary>
        internal static int Wanted(int counted, int? maximum) => maximum == null ? Unlimited : Math.Max(0, maximum.Value - counted);

        /// <summary>`Unlimited - used` stays unlimited rather than decaying toward a ceiling nothing reaches.</summary>
        private static int Sub(int left, int used) => left == Unlimited ? Unlimited : Math.Max(0, left - used);
    }
}
