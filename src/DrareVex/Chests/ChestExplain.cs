using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Vector3 = UnityEngine.Vector3;
using Log = BepInEx.Logging.Logger;
using Random = UnityEngine.Random;

namespace DrareVex.Chests
{
    // Taking from a chest isn't certain even when the item is plainly there: someone may
    // have it open at that moment, another player may be about to open it, or it may be
    // out of reach. These tell a player which of those it was, rather than claiming that
    // no chest within range holds it.

    // Which chests hold how much of what, worked out when a player can't be given an item,
    // and spoken to the player and to the log when a task comes up short.
    internal sealed class ShortItem
    {
        /// <summary>
        /// Whole metres from the search centre to the lead chest.
        /// </summary>
        internal string Key;                  // PrefabName of the item, + ":" + quality
        internal string Label;                // the localised name
        internal int Amount;                  // how many are missing
        internal Container Chest;              // the chest the message leads with
        internal float Distance;
        internal ChestStanding Standing;       // the worst situation among those chests
        internal ChestUser User;              // whose Log hears it, and whose answer it is
        /// <summary>
        /// Capped at ChestsPerItem, in the order chests were found rather than worst first, so the
        /// lead chest need not be among them.
        /// </summary>
        internal readonly List<string> Chests = new List<string>();   // what each chest was doing
    }

    internal static class ChestExplain
    {
        private const float LogAgainAfter = 5f;   // don't repeat an identical line too soon
        private const int ChestsPerItem = 3;        // no more than this many named per line

        // For each missing item, the chests holding it, worst standing first among
        // those needed to cover what is missing.
        internal static List<ShortItem> Shortfall(
            ChestUser user, IDictionary<string, int> left, Vector3 centre, ChestRules rules)
        {
            var items = new List<ShortItem>();
            List<Container> chests = ChestFinder.Find(centre, rules, false);
            // Named only when the player who asked asks to hear it.
            bool names = user != null ? user.Logs : ChestSettings.Logs;
            foreach (KeyValuePair<string, int> line in left) {
                // Zero or negative counts mean nothing is missing, so no ShortItem is made for
                // them.
                if (line.Value <= 0) {
                    continue;
                }
                ShortItem item = new ShortItem { Key = line.Key,
                    Label = Label(line.Key), Amount = line.Value, User = user };
                var rows = new List<(Container Chest, float Distance, ChestStanding Standing, int In)>();
                foreach (Container chest in chests) {
                    // Chests for which MayChange holds are left out entirely: not counted, not
                    // named and never blamed.
                    if (ChestClaims.MayChange(chest, user)) {
                        continue;
                    }
                    int count = ChestStock.Count(chest, line.Key, rules.LeaveOne, rules.LeaveOneOfGear);
                    if (count <= 0) {
                        continue;
                    }
                    float d = Vector3.Distance(ChestFinder.Where(chest), centre);
                    rows.Add((chest, d, StandingOf(chest, user), count));
                    if (names && item.Chests.Count < ChestsPerItem) {
                        item.Chests.Add(
                            string.Format("a chest {0:0} m away ({1}): {2}", d,
                                chest.gameObject.name.Replace("(Clone)", ""),
                                ChestClaims.Situation(chest, user)));
                    }
                }
                // Rows go from lowest to highest standing and nearest first, so the lead is the
                // worst standing among the fewest chests that cover the amount. Say 5 are missing
                // and A (lowest standing) holds 3, B (higher) holds 4 and C (highest) holds 9. The
                // loop stops after B with 7 covered and leads with B, so C is never blamed.
                int covered = 0;
                foreach (var each in rows.OrderBy(each => each.Standing).ThenBy(each => each.Distance)) {
                    // The first row always sets the lead. After that only a strictly higher
                    // standing replaces it, so among equal standings the nearest stays.
                    if (item.Chest == null || each.Standing > item.Standing) {
                        item.Chest = each.Chest;
                        item.Distance = each.Distance;
                        item.Standing = each.Standing;
                    }
                    covered += each.In;
                    // If the chests never cover the amount, every row is weighed and the highest
                    // standing of all leads.
                    if (covered >= line.Value) {
                        break;                          // every one missing has somewhere to be found
                    }
                }
                // An item that no chest holds is still added with Chest null: the message builders
                // skip it, and Log reports it.
                items.Add(item);
            }
            return items;
        }

        // What keeps a chest from giving up its items to this player.
        internal static ChestStanding StandingOf(Container chest, ChestUser user)
        {
            ZNetView nv = chest != null ? ChestHooks.NetView(chest) : null;
            // A chest with no valid net view can't be reasoned about, so it counts as unreachable.
            if (nv == null || !nv.IsValid()) {
                return ChestStanding.Unreachable;
            }
            // This must come before the Busy check, so that an in-use chest that can be shared
            // reads as coming rather than busy.
            if (!nv.IsOwner() && nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && ChestShare.CanShare(chest)) {
                return ChestStanding.Coming;
            }
            // The owner's own use never makes a chest busy.
            if (!nv.IsOwner()) {
                if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || ChestClaims.IsWaitedOn(chest)) {
                    return ChestStanding.Busy;
                }
            }
            // Because this comes after the busy check, a chest that is both in use and unclaimable
            // reads as busy.
            if (ChestClaims.CantClaim(chest, user)) {
                return ChestStanding.Unreachable;
            }
            // For the owner, ComingFar means it was claimed here and is either beyond hand-out or
            // not kept with him. For a non-owner, ComingFar applies only on a client that needs a
            // far claim; on the server, or with no ZNet, it is Coming.
            bool waiting = nv.IsOwner()
                ? ChestClaims.ClaimedHere(chest) && (ChestClaims.BeyondHandOut(chest) || !ChestClaims.KeptWithHim(chest))
                : ZNet.instance != null && !ZNet.instance.IsServer() && ChestClaims.NeedsFarClaim(chest);
            return waiting ? ChestStanding.ComingFar : ChestStanding.Coming;
        }

        // The one line a player sees when a place fails: lead with the worst standing
        // among the located items, naming all the ones in that state.
        internal static string PlaceMessage(List<ShortItem> items)
        {
            // Null when no item has a chest, so there is nothing to say.
            var located = items.Where(item => item.Chest != null).ToList();
            if (located.Count == 0) {
                return null;
            }
            // The highest standing leads, with ties going to the farthest item; every item at that
            // standing is named together.
            ShortItem worst = located.OrderByDescending(item => item.Standing).ThenByDescending(item => item.Distance).First();
            var chests = located.Where(item => item.Standing == worst.Standing).ToList();
            string names = Named(chests);
            string where = Chests(chests);
            switch (worst.Standing) {
            case ChestStanding.Unreachable:
                return names + " " + Is(chests) + " in " + where + " that your game can't get: " + Cannot(chests) + ".";
            case ChestStanding.Busy:
                return names + " " + Is(chests) + " in " + where + " that " + OpenBy(chests) + ": place it again once " + ItIs(chests) + " free.";
            case ChestStanding.ComingFar:
                return "Getting " + names + " from " + where + " " + Claimed(chests) + ": place it again (it can take a few tries).";
            // Covers Coming and any standing not listed above.
            default:
                return "Getting " + names + " from " + where + ": place it again in a moment.";
            }
        }

        // The one line to record when the work comes up short for good.
        internal static string ShortReason(List<ShortItem> items)
        {
            var located = items.Where(item => item.Chest != null).ToList();
            if (located.Count == 0) {
                return null;
            }
            ShortItem worst = located.OrderByDescending(item => item.Standing).ThenByDescending(item => item.Distance).First();
            var chests = located.Where(item => item.Standing == worst.Standing).ToList();
            string names = Named(chests);
            string where = Chests(chests);
            switch (worst.Standing) {
            case ChestStanding.Unreachable:
                return names + " " + Is(chests) + " in " + where + " that your game can't get: " + Cannot(chests);
            case ChestStanding.Busy:
                return names + " " + Is(chests) + " in " + where + " that " + OpenBy(chests);
            case ChestStanding.ComingFar:
                // "weren't" or "wasn't" follows the number of chests, while Is follows the number
                // of distinct labels.
                return names + " " + Is(chests) + " in " + where + " " + Claimed(chests) + ", which " + (SeveralChests(chests) ? "weren't" : "wasn't") + " ready in time; try again";
            default:
                return names + " " + Is(chests) + " in " + where + " that " + (SeveralChests(chests) ? "weren't" : "wasn't") + " handed to you in time; try again";
            }
        }

        // Why those chests wouldn't come to a player: a cart's or ship's chest, or one
        // beyond the server's reach.
        static string Cannot(List<ShortItem> items)
        {
            var all = items.Select(item => item.Chest).Where(chest => chest != null).Distinct().ToList();
            var possible = all.Where(chest => !ChestClaims.OnVehicle(chest)).ToList();
            // Every chest is on a cart or ship.
            if (possible.Count == 0) {
                return (all.Count > 1 ? "they're" : "it's") + " a cart's or a ship's, beyond the server's reach";
            }
            string chest = possible.Count > 1 ? "they're" : "it's";
            // When the chests are mixed, the vehicle ones get the bracketed note and the wording
            // counts only the others.
            string extra = possible.Count < all.Count ? " (a cart's or a ship's chest is never claimed)" : "";
            return ChestClaims.FarPossible()
                ? (chest + " beyond the server's reach, and " + ChestSettings.FarOffWordsFor(items.Select(item => item.User), true) + extra)
                : (chest + " beyond the server's reach, and your connection is too slow to claim " + (possible.Count > 1 ? "them" : "it") + extra);
        }

        // Why the claim that was still worth waiting on failed.
        static string Claimed(List<ShortItem> items)
        {
            // The first wording applies only when every located chest is beyond hand-out.
            return items.Where(item => item.Chest != null).All(item => ChestClaims.BeyondHandOut(item.Chest))
                ? "beyond the server's reach"
                : ("your game claimed itself (the server didn't hand " + (SeveralChests(items) ? "them" : "it") + " over)");
        }

        static string Named(List<ShortItem> items)
        {
            // One entry per label, with the distance taken from the first item carrying that
            // label.
            var labels = items.GroupBy(item => item.Label).Select(group => WithDistance(group.First())).ToList();
            if (labels.Count == 1) {
                return labels[0];
            }
            if (labels.Count <= 3) {
                return string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[labels.Count - 1];
            }
            // Five labels give "a, b and 3 more".
            return string.Format("{0}, {1} and {2} more", labels[0], labels[1], labels.Count - 2);
        }

        static string WithDistance(ShortItem item)
        {
            // This relies on the " (quality n)" suffix that Label builds: "Sword (quality 2)"
            // becomes "Sword (quality 2, 12 m)", and "Wood" becomes "Wood (12 m)".
            return item.Label.EndsWith(")", StringComparison.Ordinal) && item.Label.Contains(" (quality ")
                ? item.Label.Substring(0, item.Label.Length - 1) + ", " + string.Format("{0:0} m)", item.Distance)
                : item.Label + string.Format(" ({0:0} m)", item.Distance);
        }

        // Grammar for the sentences that follow: "... is ..." for one item, "... are ..." for several.
        static string Is(List<ShortItem> items)
        {
            // Distinct labels are counted, so two qualities of one item read as "are".
            return items.Select(item => item.Label).Distinct().Count() > 1 ? "are" : "is";
        }

        static bool SeveralChests(List<ShortItem> items)
        {
            return items.Select(item => item.Chest).Distinct().Count() > 1;
        }

        static string Chests(List<ShortItem> items)
        {
            return SeveralChests(items) ? "chests" : "a chest";
        }

        static string ItIs(List<ShortItem> items)
        {
            return SeveralChests(items) ? "they're" : "it's";
        }

        static string OpenBy(List<ShortItem> items)
        {
            var chests = items.Select(item => item.Chest).Where(chest => chest != null).Distinct().ToList();
            int waiting = chests.Count(ChestClaims.IsWaitedOn);
            return waiting == 0 ? "someone has open"
                : waiting == chests.Count ? "another player is about to open"
                : "someone has open or is about to open";
        }

        // An item's key is its prefab name and its quality; the quality is shown separately.
        static string Label(string key)
        {
            string prefab;
            int quality;
            ChestStock.Parse(key, out prefab, out quality);
            // Before localisation exists, the raw prefab name is shown.
            string name = Localization.instance != null ? Localization.instance.Localize(prefab) : prefab;
            // Quality 0 gives the plain name.
            return quality > 0 ? string.Format("{0} (quality {1})", name, quality) : name;
        }

        // A shortfall as the log sees it: what a task was for, and for each part of it
        // the chests that hold the item and what each is doing right now. Only where the
        // player asked to hear it (user.Logs).
        internal static void Log(ChestUser user, string what, List<ShortItem> items)
        {
            if (user == null || !user.Logs || items == null || items.Count == 0) {
                return;
            }
            var parts = new List<string>();
            foreach (ShortItem item in items) {
                // An empty list reads as "nothing in range", which holds only when Shortfall ran
                // for this same user with Logs on.
                parts.Add(item.Chests.Count == 0
                    ? string.Format("{0} {1}: no chest within range holds it", item.Amount, item.Label)
                    : string.Format("{0} {1}: ", item.Amount, item.Label) + string.Join("; ", item.Chests));
            }
            Write(user, what + ": short of " + string.Join(". ", parts) + ".");
        }

        // The same line for a claim that came up short: which chests couldn't be had in
        // time, and why. Only where the player asked to hear it.
        internal static void LogClaim(ChestUser user, string task, IEnumerable<Container> missed)
        {
            if (user == null || !user.Logs) {
                return;
            }
            Player player = Player.m_localPlayer;
            // With no local player, distances are measured from the world origin.
            Vector3 centre = player != null ? player.transform.position : Vector3.zero;
            // At most six chests are named, and the count in the line is capped with them.
            var parts = missed.Where(chest => chest != null).Take(6).Select(chest =>
                string.Format("a chest {0:0} m away ", Vector3.Distance(ChestFinder.Where(chest), centre))
                + "(" + chest.gameObject.name.Replace("(Clone)", "") + "): " + ChestClaims.Situation(chest, user)).ToList();
            if (parts.Count > 0) {
                // task must be non-empty. "fetch" with two chests gives "Fetch: 2 chests couldn't
                // be had in time: ...".
                Write(user, string.Format("{0}{1}: {2} chest{3} ", char.ToUpperInvariant(task[0]), task.Substring(1), parts.Count, parts.Count == 1 ? "" : "s")
                    + "couldn't be had in time: " + string.Join("; ", parts) + ".");
            }
        }

        // One line out, the same one not again for a while.
        static readonly Dictionary<string, float> Logged = new Dictionary<string, float>();

        static void Write(ChestUser user, string line)
        {
            float now = Time.realtimeSinceStartup;
            // Keyed per user, so the same line for two players is written for each.
            string key = user.Name + "\n" + line;
            // Suppressed repeats don't refresh the stamp, so a line sent every second appears
            // every 5 s.
            if (Logged.TryGetValue(key, out float was) && now - was < LogAgainAfter) {
                return;
            }
            // Only expired entries are pruned, and only past 200, so the table can stay above 200
            // while many lines are fresh.
            if (Logged.Count > 200) {
                foreach (string each in Logged.Where(each => now - each.Value >= LogAgainAfter).Select(each => each.Key).ToList()) {
                    Logged.Remove(each);
                }
            }
            // Stamped before writing, so a logger that throws still counts as written.
            Logged[key] = now;
            try {
                // A failing logger is swallowed so that explaining never breaks the task.
                user.Log.LogInfo(line);
            } catch (Exception) { }
        }
    }
}
