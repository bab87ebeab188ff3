/*
 * Runs up to three chained chest fetches for one user and reports a single merged result through a
 * callback. Start first fetches the shortfall left after cutting the whole order by what is kept,
 * using the first rules. Run.Spares then asks for the last ones with the first rules, and
 * Run.LastOnes asks again with the second rules. Each step recomputes its order from everything
 * moved so far. Finish passes the merged result and a flag that is true when a following fetch
 * failed to start.
 */
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using DrareVex.Chests;
using UnityEngine;

namespace AddToCart;

internal static class LastOnesFetch
{
    /// <summary>
    /// Returns false at once while ChestFetch is busy; otherwise returns the outcome of starting
    /// the first step.
    /// </summary>
    internal static bool Start(ChestUser user,
        IDictionary<string, int> whole, IDictionary<string, int> kept,
        List<LastOne> lastOnes, ChestRules first, ChestRules second, Action<FetchResult, bool> done)
    {
        if (ChestFetch.Busy) return false;

        // Whole and the last ones are copied so the caller's collections are not shared with the
        // pending run.
        Run run = new(user, new Dictionary<string, int>(whole), new List<LastOne>(lastOnes), first, second, done);
        Dictionary<string, int> short_ = CartMath.WholeCutByKept(run.Whole, kept);

        // When the cut leaves nothing short, the shortfall fetch is skipped and the run goes
        // straight to the last ones.
        return short_.Count == 0
            ? run.Spares()
            : ChestFetch.Start(user, short_, first, result => run.After(result, run.Spares));
    }

    /// <summary>
    /// Moved and Dropped add up across fetches, while chest counters keep the largest value seen;
    /// for example, wood moves of 3 and 2 give 5, and ChestsUsed of 2 and 4 gives 4.
    /// </summary>
    internal static FetchResult Merge(IDictionary<string, int> whole, params FetchResult[] fetches)
    {
        FetchResult merged = new();
        foreach (KeyValuePair<string, int> given in whole)
            if (given.Value > 0)
                merged.Wanted[given.Key] = given.Value;

        foreach (FetchResult fetch in fetches ?? Array.Empty<FetchResult>())
        {
            if (fetch == null) continue;
            foreach (KeyValuePair<string, int> moved in fetch.Moved)
                merged.Moved[moved.Key] = merged.MovedOf(moved.Key) + moved.Value;
            merged.Dropped += fetch.Dropped;
            merged.ChestsInUse = Math.Max(merged.ChestsInUse, fetch.ChestsInUse);
            merged.ChestsNoAnswer = Math.Max(merged.ChestsNoAnswer, fetch.ChestsNoAnswer);
            merged.ChestsOutOfReach = Math.Max(merged.ChestsOutOfReach, fetch.ChestsOutOfReach);
            merged.ChestsReserved = Math.Max(merged.ChestsReserved, fetch.ChestsReserved);
            merged.ChestsLeftAlone = Math.Max(merged.ChestsLeftAlone, fetch.ChestsLeftAlone);
            merged.ChestsUsed = Math.Max(merged.ChestsUsed, fetch.ChestsUsed);
            merged.ChestsShared = Math.Max(merged.ChestsShared, fetch.ChestsShared);
            merged.InventoryFull |= fetch.InventoryFull;
            merged.UsedChests.UnionWith(fetch.UsedChests);
            merged.SharedChests.UnionWith(fetch.SharedChests);
        }

        // Raises each counter to at least its distinct set size, so chest sets {A,B} and {C} yield
        // 3 even when each fetch counted 2.
        merged.ChestsUsed = Math.Max(merged.ChestsUsed, merged.UsedChests.Count);
        merged.ChestsShared = Math.Max(merged.ChestsShared, merged.SharedChests.Count);
        return merged;
    }

    private sealed class Run
    {
        private readonly ChestUser user;
        private readonly List<LastOne> named;
        private readonly ChestRules first, second;
        private readonly Action<FetchResult, bool> done;
        private readonly List<FetchResult> results = new();

        internal Run(ChestUser user, Dictionary<string, int> whole, List<LastOne> named,
            ChestRules first, ChestRules second, Action<FetchResult, bool> done)
        {
            this.user = user;
            Whole = whole;
            this.named = named;
            this.first = first;
            this.second = second;
            this.done = done;
        }

        internal Dictionary<string, int> Whole { get; }

        /// <summary>
        /// Finish(true) runs only when next fails to start a fetch; a step with an empty order
        /// finishes itself and returns true, so Finish is not called twice.
        /// </summary>
        internal void After(FetchResult result, Func<bool> next)
        {
            results.Add(result);
            if (result.InventoryFull || !user.IsOn) Finish(false);
            else if (!next()) Finish(true);
        }

        internal bool Spares()
        {
            // Counting moves already made keeps the shortfall fetch's items out of this order.
            Dictionary<string, int> order = CartMath.LastOnesOrder(named, Moved());
            if (order.Count == 0) { Finish(false); return true; }
            return ChestFetch.Start(user, order, first, result => After(result, LastOnes));
        }

        private bool LastOnes()
        {
            Dictionary<string, int> order = CartMath.LastOnesOrder(named, Moved());
            if (order.Count == 0) { Finish(false); return true; }
            // Nothing follows this fetch, so its result ends the run without checking the
            // inventory or the user.
            return ChestFetch.Start(user, order, second, result =>
            {
                results.Add(result);
                Finish(false);
            });
        }

        private Dictionary<string, int> Moved()
        {
            Dictionary<string, int> moved = new();
            foreach (FetchResult fetch in results)
                foreach (KeyValuePair<string, int> one in fetch.Moved)
                    moved[one.Key] = (moved.TryGetValue(one.Key, out int have) ? have : 0) + one.Value;
            return moved;
        }

        private void Finish(bool busy) => done(LastOnesFetch.Merge(Whole, results.ToArray()), busy);
    }
}
