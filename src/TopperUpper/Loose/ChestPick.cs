using System.Collections.Generic;

namespace TopperUpper.Loose
{
    /// <summary>
    /// Which chests a loose pickup may use and in what order
    /// (<see cref="Candidates"/>). Pure; the caller maps each chest to a
    /// <see cref="ChestView"/>.
    /// </summary>
    internal static class ChestPick
    {
        #region classification
        // -1 when the chest is not a candidate; otherwise lower is better: 0 a
        // setup that takes more than one, 1 a chest that already holds the item,
        // 2 a setup that takes just one, 3 any other chest.
        internal static int Class(in ChestView chest, bool onlyWhereHeld, bool followSetups,
            bool leaveOthersMarked)
        {
            // A chest with no room or not usable is never a candidate, whatever else it has.
            if (!chest.Usable || chest.Room <= 0) return -1;
            if (chest.Destroys) return -1;
            if (leaveOthersMarked && chest.OthersMark) return -1;
            // A setup overrides holding: a setup chest that does not take the item is left out
            // even if it holds some.
            if (followSetups && chest.HasSetup)
            {
                if (!chest.SetupTakes) return -1;
                if (SecondPlaceOnly(in chest)) return 2;
                return 0;
            }
            if (chest.Holds) return 1;
            // With only-where-held, a chest that neither holds the item nor has a taking setup is
            // left out.
            if (!onlyWhereHeld) return 3;
            return -1;
        }

        // A setup that takes exactly one.
        private static bool SecondPlaceOnly(in ChestView chest)
        {
            return chest.SetupFit > 0 && chest.SetupFit <= 1;
        }
        #endregion

        #region candidates
        /// <summary>
        /// The chests to go to for one group: candidates in reach of at least one
        /// item, the best <paramref name="cap"/> by class, setup fit and distance,
        /// then ordered by distance to <paramref name="centre"/>.
        /// </summary>
        internal static List<int> Candidates(IList<ChestView> chests, IList<Spot> items,
            Spot centre, float range, bool onlyWhereHeld, bool followSetups,
            bool leaveOthersMarked, int cap)
        {
            var scored = new List<(int Chest, int Class, int Fit, float Distance)>();
            if (chests == null || items == null || items.Count == 0 || cap <= 0)
                return new List<int>();
            for (int i = 0; i < chests.Count; i++)
            {
                int classified = Class(chests[i], onlyWhereHeld, followSetups, leaveOthersMarked);
                // Candidates must also be in reach of an item here, even if the caller has already
                // filtered them.
                if (classified < 0 || !InRangeOfAny(chests[i].At, items, range)) continue;
                // The fit counts only among the class 0 setups; zero for the rest.
                scored.Add((i, classified, classified == 0 ? chests[i].SetupFit : 0,
                    chests[i].At.DistanceSquared(centre)));
            }
            // Ties fall back to the chest index, so the order is the same each time for the same
            // input.
            scored.Sort((a, b) => a.Class != b.Class ? a.Class.CompareTo(b.Class)
                : a.Fit != b.Fit ? b.Fit.CompareTo(a.Fit)
                : a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance)
                : a.Chest.CompareTo(b.Chest));
            // The cap is applied on the best-first order, before the nearest-first reorder.
            if (scored.Count > cap) scored.RemoveRange(cap, scored.Count - cap);
            // The chosen chests are filled nearest first.
            scored.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance)
                : a.Chest.CompareTo(b.Chest));
            var stowOrder = new List<int>(scored.Count);
            foreach (var pick in scored) stowOrder.Add(pick.Chest);
            return stowOrder;
        }

        internal static bool InRangeOfAny(Spot at, IList<Spot> items, float range)
        {
            for (int j = 0; j < items.Count; j++)
                if (at.Within(items[j], range)) return true;
            return false;
        }
        #endregion
    }
}
