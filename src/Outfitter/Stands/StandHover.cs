using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// What the hover text of a stand says: the loadout it holds and
    /// whose it is, whether it is personal, which key hangs it back or
    /// puts it on, what of it is not here, and what is shown but not on
    /// the stand. With ShowName on, the game's name in the hover text is
    /// replaced with the stand's own name. Each stand's lines are kept
    /// for a moment and forgotten when a stand changes.
    /// </summary>
#pragma warning disable CS0618
    internal static class StandHover
    {
        /// <summary>
        /// Seconds a stand's built lines are reused before being built again.
        /// </summary>
        private const float Keep = 0.3f;

        private sealed class Lines
        {
            internal string Text;
            internal float Until;
        }

        /// <summary>
        /// Keyed by stand Key, not the stand object, so another reference to the same stand shares
        /// the cache.
        /// </summary>
        private static readonly Dictionary<object, Lines> Made = new Dictionary<object, Lines>();

        /// <summary>
        /// The hover text the game made for the stand, renamed where the
        /// stand has its own name, with the stand's lines added. The lines
        /// are built at most once every <see cref="Keep"/> seconds per
        /// stand; <paramref name="shownName"/> or the slot's own hover text
        /// gives the name to replace when known.
        /// </summary>
        internal static string Add(IStand stand, string text, string shownName = null, Switch slot = null)
        {
            if (stand == null || !stand.Valid) return text;
            float now = Stands.Clock();
            Lines kept;
            // A missing entry or a passed expiry rebuilds; the next build waits at least Keep
            // seconds.
            if (!Made.TryGetValue(stand.Key, out kept) || now > kept.Until)
            {
                // The cache is emptied once past 64 entries rather than trimmed, so it never grows
                // without end.
                if (Made.Count > 64) Made.Clear();
                Made[stand.Key] = kept = new Lines { Text = Make(stand), Until = now + Keep };
            }
            // The renaming runs on every call; only the added lines come from the cache.
            text = Renamed(stand, text, shownName, slot);
            // Lines start with a newline, so they are appended straight after the game's text.
            return kept.Text.Length == 0 ? text : text + kept.Text;
        }

        /// <summary>
        /// The hover text with the stand's own name in place of the name
        /// shown: <paramref name="shownName"/>, else the slot's localized
        /// hover text, else the game's name for the stand. Unchanged when
        /// ShowName is off, the stand has no name of its own, or no such
        /// name is found in the text.
        /// </summary>
        private static string Renamed(IStand stand, string text, string shownName, Switch slot)
        {
            if (!StandSettings.ShowName.Value || string.IsNullOrEmpty(text)) return text;
            string own = StandTitle.Read(stand);
            if (own.Length == 0) return text;
            // The name to replace: the slot's own hover text when none was
            // given, otherwise the game's name for the stand.
            if (shownName == null && slot != null && Localization.instance != null
                && !string.IsNullOrEmpty(slot.m_hoverText))
                shownName = Localization.instance.Localize(slot.m_hoverText);
            // The given or slot name is tried first, then the game's name; if neither occurs the
            // text is left alone.
            return Swapped(text, shownName, own) ?? Swapped(text, Stands.GameName(stand), own) ?? text;
        }

        private static string Swapped(string text, string name, string own)
        {
            int at = string.IsNullOrEmpty(name) ? -1 : text.IndexOf(name, StringComparison.Ordinal);
            // Only the first occurrence is replaced; Ordinal matching means exact case and
            // characters.
            return at < 0 ? null : text.Substring(0, at) + own + text.Substring(at + name.Length);
        }

        /// <summary>
        /// The stand's own lines. An unmarked stand says whether it is
        /// personal and, when enabled, which key saves to it. A marked one
        /// names its loadout and whose it is; when it is yours to use, it
        /// also says which key hangs it back or puts it on and, up to
        /// three by name, what of it is not here; last, what is shown but
        /// not on the stand.
        /// </summary>
        internal static string Make(IStand stand)
        {
            StringBuilder line = new StringBuilder();
            StandMark mark = StandMark.Read(stand);
            // Blocks is true only for another player's personal mark, not this player's own.
            bool personal = StandPersonal.Blocks(stand);
            if (!mark.Marked)
            {
                Personal(stand, line);
                if (StandSettings.HoverEveryStand.Value)
                {
                    // An ordinary stand the player may use says that the
                    // save key makes it a loadout stand.
                    if (StandSettings.SaveKey.Value.MainKey != KeyCode.None
                        && !personal && stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false))
                        line.Append("\n[<color=yellow><b>" + StandInput.Text(StandSettings.SaveKey.Value)
                                    + "</b></color>] Save what you carry and wear to it");
                }
                return line.ToString();
            }
            bool mine;
            Loadout loadout = StandLoadouts.Of(mark, Stands.Me(), out mine);
            string name = loadout != null ? loadout.Name : mark.Name;
            if (StandSettings.HoverName.Value)
            {
                string whose = mine ? string.Empty
                    : mark.ByName.Length > 0 ? " (" + mark.ByName + "'s)" : " (another player's)";
                line.Append("\n<color=orange>Loadout: " + name + "</color>" + whose);
            }
            Personal(stand, line);
            IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // Another player's loadout, no player, a personal block or a stand not usable: only
            // the name and the shown-but-missing lines.
            if ((loadout == null || wearer == null || (!mine && StandSettings.Others.Value == OthersStands.LeaveThemAlone))
                || personal
                || !stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, flash: false))
            {
                Shown(stand, line, new HashSet<string>());
                return line.ToString();
            }
            // An empty loadout has no pieces to report, so shown lines are skipped too.
            if (loadout.Items.Count == 0)
            {
                if (StandSettings.HoverKeys.Value)
                    line.Append("\nEmpty: fill it in Outfitter's window ("
                                + StandInput.Text(Settings.WindowKey.Value) + ")");
                return line.ToString();
            }
            Equip.EquipRules rules = StandJob.Rules();
            var pieces = StandPlan.Pieces(loadout, stand);
            if (StandSettings.HoverKeys.Value)
                if (StandSettings.EquipKey.Value.MainKey != KeyCode.None)
                {
                    // The key's words follow what Decide would do with this stand and player now.
                    bool hang = StandPlan.Decide(stand, wearer, pieces, rules) == StandAction.HangBack;
                    line.Append("\n[<color=yellow><b>" + StandInput.Text(StandSettings.EquipKey.Value) + "</b></color>] "
                                + (hang ? "Hang it back" : "Put it on"));
                }
            HashSet<string> notHere = new HashSet<string>();
            if (StandSettings.HoverLacks.Value)
            {
                var missing = StandPlan.Lacks(stand, wearer, pieces, rules);
                // The first three missing names are remembered so the shown line below does not
                // name them again.
                for (int i = 0; i < missing.Count && i < 3; i++)
                    notHere.Add(Outfitter.Equip.Messages.NameOf(missing[i].Item));
                if (missing.Count > 0)
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < missing.Count && i < 3; i++)
                        names.Add(Outfitter.Equip.Messages.NameOf(missing[i].Item));
                    // Example: five missing gives three names and "and 2 more".
                    if (missing.Count > 3) names.Add(string.Format("and {0} more", missing.Count - 3));
                    line.Append("\nNot here: " + string.Join(", ", names));
                }
            }
            Shown(stand, line, notHere);
            return line.ToString();
        }

        private static void Personal(IStand stand, StringBuilder text)
        {
            if (!StandSettings.HoverPersonal.Value) return;
            ValueTuple<long, string> pers = StandPersonal.Read(stand);
            long mark = pers.Item1;
            string whose = pers.Item2;
            // Zero means no personal mark, so nothing is said.
            if (mark == 0) return;
            text.Append(mark == Stands.Me() ? "\nPersonal: yours"
                             : "\nPersonal: " + (whose.Length > 0 ? whose + "'s" : "another player's"));
        }

        private static void Shown(IStand stand, StringBuilder text, HashSet<string> notHere)
        {
            Dictionary<int, LoadoutItem> shown = StandShow.Missing(stand);
            if (shown.Count == 0) return;
            List<int> slots = new List<int>();
            foreach (var entry in shown)
            {
                // Matching is by display name, so a shown piece sharing a name with a missing one
                // is skipped too.
                if (notHere.Contains(Outfitter.Equip.Messages.NameOf(entry.Value))) continue; // already said
                slots.Add(entry.Key);
            }
            if (slots.Count == 0) return;
            // Sorted by slot so the three names shown are always the same for the same stand.
            slots.Sort();
            List<string> names = new List<string>();
            for (int i = 0; i < slots.Count && i < 3; i++)
                names.Add(Outfitter.Equip.Messages.NameOf(shown[slots[i]]));
            if (slots.Count > 3) names.Add(string.Format("and {0} more", slots.Count - 3));
            text.Append("\nShown, not on it: " + string.Join(", ", names));
        }

        /// <summary>The stand's rename or loadout changed: show it again next time it's looked at.</summary>
        internal static void Forget()
        {
            // Every stand's cached lines are dropped, not only the changed one's.
            Made.Clear();
        }
    }
#pragma warning restore CS0618
}
