using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// Everything that reports on screen.
    /// </summary>
    internal static class Messages
    {
        /// <summary>More chests than this are counted rather than listed.</summary>
        internal const int MostChests = 5;

        /// <summary>More kinds of item than this on one chest are counted rather than spelled out.</summary>
        internal const int MostKinds = 4;

        internal static void TopLeft(string text) => Show(MessageHud.MessageType.TopLeft, text);

        internal static void Center(string text) => Show(MessageHud.MessageType.Center, text);

        /// <summary>The message a quick stack of any kind reports with, following the setting.</summary>
        internal static void AfterQuickStack(StackResult result, bool personal = false,
            string single = null, int stayed = 0, string whyNothing = null)
        {
            // Where the items went into set-up chests, when set-ups are on and say so; it is shown
            // even when the totals message is off.
            string named = SetupSettings.Active && SetupSettings.SayWhere.Value
                ? Where(result, Setups.Of, Setups.ItemName, Label)
                : string.Empty;

            string text;

            if (named.Length == 0)
            {
                // Off with no set-up listing shows nothing at all.
                if (Settings.Message.Value == MessagePlace.Off) return;
                text = single != null
                    ? DescribeOne(result, single, stayed, whyNothing, personal)
                    : Describe(result, personal);
            }
            else
            {
                // With the totals message off, the set-up listing is still shown, but at the top
                // left because the place below is not Center.
                text = Settings.Message.Value == MessagePlace.Off
                    ? named
                    : WithWhere(result, personal, named, Setups.Of);

                // What stayed of the one item asked for gets its own line.
                if (single != null && stayed > 0)
                    text += $"\n{stayed} {single} stay with you";
            }

            MessageHud.MessageType place = Settings.Message.Value == MessagePlace.Center
                ? MessageHud.MessageType.Center
                : MessageHud.MessageType.TopLeft;

            // Fitted to the message's room on screen.
            text = DrareVex.Kit.Say.Fit(place, text);

            // The text is fitted before Show, which fits it again; the fitted text is what
            // MessageHold must match on screen.
            Show(place, text);

            // Held on screen longer the more lines it has.
            MessageHold.Start(place, text);
        }

        /// <summary>
        /// A set-up's message, shown where the message setting says, or not at all when it is off.
        /// </summary>
        internal static void AsSet(string text)
        {
            switch (Settings.Message.Value)
            {
                case MessagePlace.TopLeft:
                    TopLeft(text);
                    break;
                case MessagePlace.Center:
                    Center(text);
                    break;
            }
        }

        private static void Show(MessageHud.MessageType where, string text)
            => Say(where, DrareVex.Kit.Say.Fit(where, text));

        internal static Action<MessageHud.MessageType, string> Say = (where, text) =>
            DrareVex.Kit.Say.To(where, text, 0, null, false);

        /// <summary>
        /// A set-up chest's name where it has one; otherwise a description of its set-up.
        /// </summary>
        internal static string Label(Container chest, ItemPicks picks)
        {
            string name = SetupName.Read(chest);
            if (!string.IsNullOrEmpty(name)) return name;

            return Setups.Describe(picks, 2);
        }

        /// <summary>
        /// Where the quick stack put things into set-up chests:
        /// "Into set-up chests: 4 Trophy Greyling → Forge". Empty when nothing the set-ups pick went
        /// into a set-up chest.
        /// </summary>
        internal static string Where(StackResult result, Func<Container, ItemPicks> setupOf,
            Func<string, string> itemName, Func<Container, ItemPicks, string> labelOf,
            int mostChests = MostChests, int mostKinds = MostKinds)
        {
            var lines = new List<string>();
            int omitted = 0;

            foreach (var chest in result.ChestsUsed)
            {
                var picks = setupOf(chest);
                if (picks == null || !result.MovedInto.TryGetValue(chest, out var kinds))
                    continue;

                var listed = new List<string>();
                int hidden = 0;
                foreach (var kind in kinds)
                {
                    // Only kinds the set-up picks are listed; other items put into that chest are
                    // left out of this listing.
                    if (picks.Fit(kind.Key) <= 0) continue;

                    if (listed.Count < mostKinds)
                        listed.Add($"{kind.Value} {itemName(kind.Key)}");
                    else
                        hidden++;
                }

                // A chest that took none of its picks is not listed, and not counted as omitted
                // either.
                if (listed.Count == 0) continue;

                // Chests beyond the most are counted after their kinds are checked, so "more
                // chests" counts only chests that took picks.
                if (lines.Count >= mostChests)
                {
                    omitted++;
                    continue;
                }

                string listing = string.Join(", ", listed) + (hidden > 0 ? $" and {hidden} more" : string.Empty);
                lines.Add(listing + " → " + labelOf(chest, picks));
            }

            if (lines.Count == 0)
                return string.Empty;

            // One chest reads as a clause, more as a line each.
            if (lines.Count == 1 && omitted == 0)
                return "Into set-up chests: " + lines[0];

            var text = new System.Text.StringBuilder("Into set-up chests:");
            foreach (var line in lines)
                text.Append('\n').Append(line);
            if (omitted > 0)
                text.Append('\n').Append("and " + Count(omitted, "more chest", "more chests"));
            return text.ToString();
        }

        /// <summary>
        /// The set-up listing with, above it, what went into chests outside the set-ups and the
        /// chests that were skipped.
        /// </summary>
        internal static string WithWhere(StackResult result, bool personal, string where,
            Func<Container, ItemPicks> setupOf)
        {
            // inSet sums moved items the set-ups pick; stray counts chests that took something not
            // picked.
            int inSet = 0, stray = 0;
            bool strayHasItems = false;

            foreach (var chest in result.ChestsUsed)
            {
                if (!result.MovedInto.TryGetValue(chest, out var kinds))
                    continue;

                var picks = setupOf(chest);
                bool strayMoved = false, strayDeclined = false;

                foreach (var kind in kinds)
                {
                    if (picks != null && picks.Fit(kind.Key) > 0)
                    {
                        inSet += kind.Value;
                        // Marks that a stray chest also took picked items, which changes its word
                        // from "other chest" to "chest".
                        strayMoved |= kind.Value > 0;
                    }
                    else if (kind.Value > 0)
                        strayDeclined = true;
                }

                if (strayDeclined)
                {
                    stray++;
                    strayHasItems |= strayMoved;
                }
            }

            // What moved outside the set-up picks, across all chests.
            int left = result.Moved - inSet;

            // The chests that were skipped, said beside the listing.
            string skipped = Skipped(result);

            // With nothing outside the picks, only the listing is shown, with skipped chests on a
            // line below.
            if (left <= 0 || stray == 0)
                return skipped.Length > 0 ? where + "\n(" + skipped + ")" : where;

            string which = strayHasItems
                ? Count(stray, "chest", "chests")
                : Count(stray, "other chest", "other chests");
            string tail = which + (personal ? " of yours" : string.Empty);

            string rest = Count(left, "item", "items") + " into " + tail;
            if (skipped.Length > 0) rest += " (" + skipped + ")";
            // The stray total comes first, above the set-up listing.
            return rest + "\n" + where;
        }

        internal static string Describe(StackResult result, bool personal = false)
        {
            string text;
            if (result.NoItems)
            {
                text = personal
                    ? "Personal quick stack: nothing to put away"
                    : "Quick stack: nothing to put away";
            }
            else if (result.Moved == 0)
            {
                text = personal
                    ? "Personal quick stack: none of your chests nearby takes what you carry"
                    : "Quick stack: no chest nearby takes what you carry";
            }
            else
            {
                string where = personal
                    ? $"{result.ChestsUsed.Count} of your chests"
                    : Count(result.ChestsUsed.Count, "chest", "chests");
                text = $"{Count(result.Moved, "item", "items")} into {where}";
            }

            string skipped = Skipped(result);

            return skipped.Length > 0 ? text + " (" + skipped + ")" : text;
        }

        /// <summary>
        /// A single item's report; stayed counts what of it was left with you.
        /// </summary>
        internal static string DescribeOne(StackResult result, string name, int stayed,
            string whyNothing, bool personal = false)
        {
            string where = personal
                ? $"{result.ChestsUsed.Count} of your chests"
                : Count(result.ChestsUsed.Count, "chest", "chests");

            string text = result.Moved > 0
                ? $"{result.Moved} {name} into {where}" + (stayed > 0 ? $", {stayed} stay with you" : string.Empty)
                : $"{name}: {whyNothing ?? (personal ? "none of your chests nearby takes it" : "no chest nearby takes it")}";

            string skipped = Skipped(result);

            return skipped.Length > 0 ? text + " (" + skipped + ")" : text;
        }

        /// <summary>
        /// The chests that were left out: in use, not handed over in time, beyond the server's reach,
        /// or reserved meanwhile.
        /// </summary>
        private static string Skipped(StackResult result)
        {
            var parts = new List<string>();

            if (result.ChestsInUse > 0)
                parts.Add(Count(result.ChestsInUse, "chest", "chests") + " in use");
            if (result.ChestsNoAnswer > 0)
                parts.Add(Count(result.ChestsNoAnswer, "chest", "chests") + " not handed to you in time");
            if (result.ChestsOutOfReach > 0)
                parts.Add(Count(result.ChestsOutOfReach, "chest", "chests") + " beyond the server's reach");
            if (result.ChestsReserved > 0)
                parts.Add(Count(result.ChestsReserved, "chest", "chests") + " reserved meanwhile");

            return string.Join("; ", parts);
        }

        /// <summary>
        /// Only exactly 1 is singular; 0 reads "0 items".
        /// </summary>
        private static string Count(int number, string one, string many) => $"{number} {(number == 1 ? one : many)}";
    }
}
