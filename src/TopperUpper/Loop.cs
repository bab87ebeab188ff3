/*
 * Each frame, once the module is on and the player and the game's network, scene and object
 * managers exist, runs three rounds over Registry.All by index: an owner round that lets Owners
 * and Winds note up to 16 stations, a look round that asks Lights.Look or Stations.Look whether
 * each pick is due and keeps the queue Waiting in step, and a products round. It then takes up to
 * FeedsPerFrame entries from Waiting and feeds them. Picked and PickedPasses are reused by each
 * round in turn. Forget drops the queue, the counts and every round's place when the module goes
 * off, the world changes or the module is undone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TopperUpper.Logic;

namespace TopperUpper
{
    /// <summary>Looks at the loaded lights and stations a few at a time, queues those due a feed, and feeds a few of them each frame; products are looked at on their own round.</summary>
    internal static class Loop
    {
        internal const int ScanCap = 64;
        internal const float MaxWait = 2f;
        internal const float ProductsEvery = 1f;
        internal const int PruneEvery = 30;
        internal const int OwnersPerFrame = 16;

        private static readonly Turns Looks = new Turns();
        private static readonly Turns ProductLooks = new Turns();
        private static readonly Turns OwnerLooks = new Turns();
        private static readonly Wants<Fed> Waiting = new Wants<Fed>();
        private static readonly List<int> Picked = new List<int>();
        private static readonly List<int> PickedPasses = new List<int>();
        private static ZNet world;
        private static bool wasOn;
        private static int prunedAt;

        /// <summary>
        /// Held as static fields, so each frame's rounds reuse the same delegates rather than
        /// building new ones.
        /// </summary>
        private static readonly Func<int, float> DueOf = i => Registry.All[i].Due;
        private static readonly Func<int, float> ProductsDueOf = i => Registry.All[i].ProductsDue;
        private static readonly Func<int, float> Always = i => float.NegativeInfinity;

        internal static void Tick()
        {
            // Forget runs only on the frame the module goes from on to off, not on every frame it
            // stays off.
            if (!Module.IsOn) { if (wasOn) Forget(); wasOn = false; return; }
            var me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null || ZNetScene.instance == null || Game.instance == null || ZDOMan.instance == null) return;
            // A different ZNet instance means another world or session, so queued feeds and round
            // positions from the last one are dropped.
            if (world != ZNet.instance) { world = ZNet.instance; Forget(); }
            wasOn = true;

            var now = Time.time;
            // Also prunes when the frame count is below the stored one, so a lower count can't
            // hold pruning off.
            if (Time.frameCount - prunedAt >= PruneEvery || Time.frameCount < prunedAt)
            {
                prunedAt = Time.frameCount;
                Registry.Prune(Looks, ProductLooks, OwnerLooks);
                Waiting.RemoveWhere(f => !f.Alive);
            }
            var him = me.transform.position;

            // Always makes each station count as due, so up to 16 are watched every frame whatever
            // their Due.
            OwnerLooks.Next(Registry.All.Count, Always, now, OwnersPerFrame, OwnersPerFrame, Picked, null);
            foreach (int at in Picked)
            {
                var fed = Registry.All[at];
                if (!fed.Alive || fed.IsLight) continue;
                Owners.Watch(fed, now);
                Winds.Note(fed, now);
            }
            Looks.Next(Registry.All.Count, DueOf, now, ScanCap, Settings.LookPerFrame.Value, Picked, PickedPasses);
            // Each look that found nothing pushes the next one farther off.
            for (int i = 0; i < Picked.Count; i++)
            {
                var fed = Registry.All[Picked[i]];
                if (!fed.Alive) continue;
                var every = fed.IsLight ? Settings.LightsEvery.Value : Settings.StationsEvery.Value;
                // A barren light or station waits longer: with every 5 and Barren 2, Due is now +
                // 15; Barren is capped at 4, so the wait never passes 5 × every.
                fed.Due = now + every * (1 + Math.Min(fed.Barren, 4));
                float key;
                if (fed.IsLight ? Lights.Look(fed, him, now, out key) : Stations.Look(fed, him, now, out key)) Waiting.Add(fed, PickedPasses[i], now, key);
                else Waiting.Remove(fed);
            }
            ProductLooks.Next(Registry.All.Count, ProductsDueOf, now, ScanCap, Settings.LookPerFrame.Value, Picked, null);
            foreach (int at in Picked)
            {
                var fed = Registry.All[at];
                // Lights and dead entries have no products and are put off by 10 seconds.
                if (!fed.Alive || fed.IsLight) { fed.ProductsDue = now + 10f; continue; }
                fed.ProductsDue = now + ProductsEvery;
                Products.Look(fed, now);
            }

            for (int i = 0; i < Settings.FeedsPerFrame.Value; i++)
            {
                var fed = Waiting.Take(Looks.Pass, now, MaxWait);
                if (fed == null) break;
                // A dead entry doesn't use up one of this frame's feeds.
                if (!fed.Alive) { i--; continue; }
                if (fed.IsLight) Lights.Feed(fed);
                else Stations.Feed(fed);
            }
        }

        internal static void Forget()
        {
            Waiting.Clear();
            Counts.Forget();
            Looks.Reset();
            ProductLooks.Reset();
            OwnerLooks.Reset();
            foreach (var fed in Registry.All) fed.Why = null;
        }
    }
}
