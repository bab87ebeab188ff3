/*
 * Builds the player-facing text for equipping a loadout: translated item names, the one-line
 * result summary, the missing-items and last-ones pop-up lists, the confirm question, and the
 * on-screen report. Names come from item templates translated through Localize, and fall back to
 * the plain prefab text when no template is found. Line, Few and MissingWords shorten lists of
 * MissingItem entries. MissingList and LastOnesList build ListQuestion objects that hold at most
 * MissingListed rows and count the rest in More. Show writes the summary top-left and, in detailed
 * mode, also each missing item and each piece not put on, copying them to the log.
 */
using Outfitter.Loadouts;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kit = DrareVex.Kit;

namespace Outfitter.Equip
{
    /// <summary>Tells the player what happened.</summary>
    internal static class Messages
    {
        /// <summary>How many missing items a pop-up list names before it only counts the rest.</summary>
        internal const int MissingListed = 40;

        /// <summary>The translated name of what an item loadout line asks for.</summary>
        internal static string NameOf(LoadoutItem item)
        {
            // Food lines are described by their food, and FoodName is passed in so each food
            // prefab in it gets its translated name.
            if (item.Food != null) return "Food: " + item.Food.Describe(FoodName);
            ItemDrop.ItemData template = Codes.Template(item.Prefab);
            // Without a template there is no translation token, so the prefab name itself is shown
            // through Text.Plain.
            if (template == null) return Text.Plain(item.Prefab);
            string name = Localize(template.m_shared.m_name);
            // Quality is named only when the item can have more than one quality level and
            // Matching.Single holds for its template; for example, max quality 4 and asked quality
            // 3 gives "Name (quality 3)".
            return template.m_shared.m_maxQuality > 1 && Matching.Single(template)
                ? string.Format("{0} (quality {1})", name, item.Quality) : name;
        }

        /// <summary>The translated name of a piece of food, by its prefab name.</summary>
        internal static string FoodName(string prefab)
        {
            ItemDrop.ItemData template = Codes.Template(prefab);
            return template == null ? Text.Plain(prefab) : Localize(template.m_shared.m_name);
        }

        /// <summary>One line saying what was put on, and what went wrong on the way.</summary>
        internal static string Line(EquipRequest request, EquipResult result)
        {
            // The request may carry no loadout, so a generic name stands in.
            string name = request.Loadout != null ? request.Loadout.Name : "the loadout";
            // A cancelled result reports only its reason; the counts are not listed.
            if (result.Cancelled) return name + ": not put on, " + result.WhyCancelled + ".";
            List<string> parts = new List<string>();
            if (result.Fetched > 0) parts.Add(string.Format("{0} from chests", result.Fetched));
            if (result.PutAway > 0) parts.Add(string.Format("{0} put away", result.PutAway));
            int missing = 0;
            // The missing total adds up the counts of every entry, so entries of 3 and 1 read "4
            // missing", while only two entries are named after it.
            foreach (MissingItem item in result.Missing) missing += item.Count;
            if (missing > 0) parts.Add(string.Format("{0} missing ({1})", missing, Few(result.Missing, 2)));
            if (result.StayedWithHim.Count > 0)
                parts.Add(string.Format("{0} stayed with you (no chest took them)", result.StayedWithHim.Count));
            if (result.NotPutOn.Count > 0) parts.Add(string.Format("{0} not put on", result.NotPutOn.Count));
            if (result.ChestsInUse > 0)
                parts.Add(string.Format("{0} chest{1} in use", result.ChestsInUse, result.ChestsInUse == 1 ? " was" : "s were"));
            if (result.ChestsNoAnswer > 0)
                parts.Add(string.Format("{0} chest{1} didn't answer", result.ChestsNoAnswer, result.ChestsNoAnswer == 1 ? "" : "s"));
            // With nothing to report the line is just "Name on."; otherwise the parts are joined
            // with commas, as in "Name on: 2 from chests, 1 put away."
            return parts.Count == 0 ? name + " on." : name + " on: " + string.Join(", ", parts) + ".";
        }

        /// <summary>A few missing names with their reasons, then "and more".</summary>
        internal static string Few(List<MissingItem> missing, int show)
        {
            List<string> words = new List<string>();
            // Stops at whichever runs out first, the list or the number to show.
            for (int i = 0; i < missing.Count && i < show; i++)
                words.Add(NameOf(missing[i].Item) + (missing[i].Count > 1 ? " x" + missing[i].Count : string.Empty)
                    + ": " + missing[i].Why);
            // Counts entries, not items: 5 entries with show 2 name two and add "and 3 more".
            if (missing.Count > show) words.Add(string.Format("and {0} more", missing.Count - show));
            return string.Join("; ", words);
        }

        /// <summary>What's missing from the plan, in a few words.</summary>
        internal static string MissingWords(EquipPlan plan, int show)
        {
            List<MissingItem> missing = new List<MissingItem>();
            foreach (Want want in plan.Wants)
                if (want.Missing > 0) missing.Add(new MissingItem { Item = want.First, Count = want.Missing, Why = want.Why });
            return missing.Count == 0 ? "nothing is missing" : "missing " + Few(missing, show);
        }

        /// <summary>What the question says when some of the loadout isn't in the chests.</summary>
        internal static string MissingQuestion(Loadout loadout, EquipPlan plan, EquipMode mode)
        {
            // Gives the same content as the list pop-up, flattened by ListQuestion.Text, for the
            // plain yes/no pop-up.
            return MissingList(loadout, plan, mode).Text();
        }

        /// <summary>The missing items as a list the pop-up draws, with name, how many, and why.</summary>
        internal static ListQuestion MissingList(Loadout loadout, EquipPlan plan, EquipMode mode)
        {
            ListQuestion list = new ListQuestion { Heading = "Some of " + loadout.Name + " isn't in the chests nearby:" };
            int aways = plan.Aways.Count;
            foreach (Want want in plan.Wants)
                if (want.Missing > 0)
                {
                    // Once MissingListed (40) rows are in, each further want only raises More, so
                    // 45 missing wants show 40 rows and "5 more".
                    if (list.Items.Count == MissingListed) list.More++;
                    else list.Items.Add(new ListedItem
                    {
                        Name = NameOf(want.First), Count = want.Missing,
                        Why = want.Why ?? "none nearby", Template = want.Template
                    });
                }
            // Carried stacks are put away only in full-replace mode, so only then does the list
            // say how many go to the chests.
            if (mode == EquipMode.FullyReplace && aways > 0)
                list.After.Add(Stacks(plan, aways) + " of what you carry go" + (aways == 1 ? "es" : "")
                    + " into the chests (what none has room for stays with you).");
            if (plan.CellsShort > 0)
                list.After.Add(string.Format("Your inventory is {0} cell{1} short of room for all of it.",
                    plan.CellsShort, plan.CellsShort == 1 ? "" : "s"));
            list.Prompt = "Equip what's here?";
            return list;
        }

        /// <summary>The last ones as a list, for the three-answer pop-up.</summary>
        internal static ListQuestion LastOnesList(Loadout loadout, EquipPlan plan)
        {
            ListQuestion list = new ListQuestion
            {
                Heading = "Putting " + loadout.Name + " on would take the last one from some chests "
                    + "(\"Leave one of each item in chests\"):"
            };
            foreach (Want want in plan.Wants)
            {
                // LastOnesOf says how many of this want's take would be the last in their chest;
                // wants with none are left out.
                int last = EquipPlanner.LastOnesOf(want);
                if (last <= 0) continue;
                if (list.Items.Count == MissingListed) list.More++;
                else list.Items.Add(new ListedItem
                {
                    Name = NameOf(want.First), Count = want.TakeCount, Why = LastWords(last, want.TakeCount),
                    Template = want.Template
                });
            }
            list.After.Add("Take all but one leaves one of each in every chest.");
            list.Prompt = "Take the last ones?";
            return list;
        }

        /// <summary>The loadout keys and names of the items that would take the last ones.</summary>
        internal static List<KeyValuePair<string, string>> LastOnesNames(EquipPlan plan)
        {
            List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>();
            foreach (Want want in plan.Wants)
                if (EquipPlanner.LastOnesOf(want) > 0) names.Add(new KeyValuePair<string, string>(want.Key, NameOf(want.First)));
            return names;
        }

        /// <summary>How many of those coming are the last in their chests, for the pop-up's next-to lines.</summary>
        internal static string LastWords(int last, int coming)
        {
            // For example, last 1 of 1 coming gives "the last in its chest", last 1 of 3 gives "1
            // of them the last in its chest", and last 2 of 2 gives "2 of them the last in their
            // chests".
            return last < coming || coming != 1
                ? string.Format("{0} of them the last in {1}", last, last == 1 ? "its chest" : "their chests")
                : "the last in its chest";
        }

        /// <summary>The confirm question.</summary>
        internal static string ConfirmQuestion(Loadout loadout, EquipPlan plan)
        {
            // Fetch counts items coming from chests, and aways counts the entries in plan.Aways,
            // which Stacks words as items or stacks.
            int aways = plan.Aways.Count, fetch = plan.FetchCount;
            return string.Format("Put {0} on? {1} item{2} from chests, ", loadout.Name, fetch, fetch == 1 ? " comes" : "s come")
                + Stacks(plan, aways) + " of yours go" + (aways == 1 ? "es" : "") + " away.";
        }

        private static string Stacks(EquipPlan plan, int count)
        {
            // The word is "item" when every entry going away is a single-item kind by
            // Matching.Single, and "stack" otherwise; an empty Aways list also gives "item".
            string item = plan.Aways.TrueForAll(goes => Matching.Single(goes.Item)) ? "item" : "stack";
            // 1 gives "1 item", and 3 gives "3 stacks" or "3 items".
            return count == 1 ? "1 " + item : string.Format("{0} {1}s", count, item);
        }

        internal static void Show(EquipResult result)
        {
            // Nothing is shown when there is no local player or no summary line.
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(result.Line)) return;
            Kit.Say.TopLeft(result.Line);
            // Only the detailed result setting logs the line and adds one line per missing item
            // and per piece not put on.
            if (Settings.Result.Value != ResultMessage.Detailed) return;
            Module.Log.LogInfo(result.Line);
            foreach (MissingItem item in result.Missing)
            {
                string line = "Missing: " + NameOf(item.Item) + (item.Count > 1 ? " x" + item.Count : string.Empty)
                    + " (" + item.Why + ").";
                Kit.Say.TopLeft(line);
                Module.Log.LogInfo(line);
            }
            foreach (string name in result.NotPutOn)
            {
                Kit.Say.TopLeft("Not put on: " + name);
                Module.Log.LogInfo("Not put on: " + name);
            }
        }

        /// <summary>Turns a translation token into its text.</summary>
        internal static Func<string, string> Localize = token =>
            Localization.instance != null ? Localization.instance.Localize(token) : token;
    }
}
